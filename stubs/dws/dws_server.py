#!/usr/bin/env python3
# Stands in for the DWS back office (REST part): device pairing, external services
# (GENERICSETTINGS with the local broker, or 401), firmware download, file upload, and
# commands sent to the device over MQTT with mosquitto_pub (replies read with mosquitto_sub).
# Services answer 401 to a refused device (--refuse, POST /devices/ID/refuse) and to a token the
# stand-in never issued to that device; an empty token (a device not paired yet) is let through.
import argparse, base64, email, json, os, secrets, subprocess, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

BASE_TOPIC = "Cashdrawer"


class State:
    def __init__(self, args):
        self.args = args
        self.lock = threading.Condition()
        self.tokens = {}            # device id -> tokens issued at pairing
        self.refused = set(args.refuse)
        self.messages = []          # (seq, topic, payload) published by devices
        self.seq = 0
        self.files = os.path.join(args.data, "files")
        self.uploads = os.path.join(args.data, "uploads")
        os.makedirs(self.files, exist_ok=True)
        os.makedirs(self.uploads, exist_ok=True)
        fw = os.path.join(self.files, "firmware.bin")
        if not os.path.exists(fw):
            with open(fw, "wb") as f:
                f.write(b"LANVILIN-FW\n" + os.urandom(4096))

    def mqtt(self, *extra):
        return ["-h", self.args.broker_host, "-p", str(self.args.broker_port)] + list(extra)

    def listen(self):
        """Keeps one mosquitto_sub on every device topic and records what devices publish."""
        while True:
            p = subprocess.Popen(["mosquitto_sub", "-v"] + self.mqtt("-t", BASE_TOPIC + "/+/+"),
                                 stdout=subprocess.PIPE, stderr=subprocess.DEVNULL, text=True)
            for line in p.stdout:
                topic, _, payload = line.rstrip("\n").partition(" ")
                if topic.endswith("/ctrl"):
                    continue
                with self.lock:
                    self.seq += 1
                    self.messages.append((self.seq, topic, payload))
                    del self.messages[:-1000]
                    self.lock.notify_all()
            p.wait()
            time.sleep(1)

    def command(self, device, body, timeout):
        """Publishes the command on the device's ctrl topic and waits for its reply."""
        cmd = {"CODE": body.get("CODE"), "TOKEN": body.get("TOKEN") or secrets.token_hex(4)}
        if body.get("URL"):
            cmd["URL"] = body["URL"]
        with self.lock:
            start = self.seq
        subprocess.run(["mosquitto_pub"] + self.mqtt("-q", "1", "-t", "%s/%s/ctrl" % (BASE_TOPIC, device),
                       "-m", json.dumps(cmd)), check=True)
        want = "identity" if cmd["CODE"] == "CD_IDENTITY" else "feed"
        end = time.time() + timeout
        with self.lock:
            while True:
                for seq, topic, payload in self.messages:
                    if seq <= start or topic != "%s/%s/%s" % (BASE_TOPIC, device, want):
                        continue
                    try:
                        data = json.loads(payload)
                    except ValueError:
                        continue
                    if want == "identity" or data.get("TOKEN") == cmd["TOKEN"]:
                        return 200, {"command": cmd, "topic": topic, "reply": data}
                left = end - time.time()
                if left <= 0:
                    return 504, {"command": cmd, "error": "no reply"}
                self.lock.wait(left)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if not self.server.state.args.quiet:
            BaseHTTPRequestHandler.log_message(self, fmt, *args)

    def credentials(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Basic "):
            return None, None
        user, _, pwd = base64.b64decode(auth[6:]).decode("latin-1").partition(":")
        return user, pwd

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def reply(self, code, obj=None, raw=None, ctype="application/json"):
        data = raw if raw is not None else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        st, url = self.server.state, urlparse(self.path)
        parts = url.path.strip("/").split("/")
        if len(parts) == 3 and parts[0] == "devices" and parts[2] == "services":
            user, pwd = self.credentials()
            with st.lock:
                refused = parts[1] in st.refused or user != parts[1] or \
                    (pwd != "" and pwd not in st.tokens.get(parts[1], ()))
            if refused:
                return self.reply(401, {"error": "unauthorized"})
            return self.reply(200, {"services": [{"name": "GENERICSETTINGS",
                                                  "brokerHostname": st.args.broker_host,
                                                  "brokerPort": st.args.broker_port}]})
        if len(parts) == 3 and parts[0] == "devices" and parts[2] == "messages":
            topic = parse_qs(url.query).get("topic", [None])[0]
            with st.lock:
                out = [{"topic": t, "payload": p} for _, t, p in st.messages
                       if t.split("/")[1] == parts[1] and (topic is None or t.endswith("/" + topic))]
            return self.reply(200, out)
        if len(parts) == 2 and parts[0] in ("files", "uploads"):
            path = os.path.join(st.files if parts[0] == "files" else st.uploads, os.path.basename(parts[1]))
            if not os.path.isfile(path):
                return self.reply(404, {"error": "not found"})
            with open(path, "rb") as f:
                return self.reply(200, raw=f.read(), ctype="application/octet-stream")
        if url.path.strip("/") == "uploads":
            return self.reply(200, sorted(os.listdir(st.uploads)))
        self.reply(404, {"error": "not found"})

    def do_POST(self):
        st, url = self.server.state, urlparse(self.path)
        parts = url.path.strip("/").split("/")
        data = self.body()
        if parts == ["oauth2", "devices"]:
            req = json.loads(data or b"{}")
            device = req.get("devicecode")
            if not device or device in st.refused:
                return self.reply(401, {"error": "unauthorized"})
            token = secrets.token_hex(16)
            with st.lock:
                st.tokens.setdefault(device, set()).add(token)
            return self.reply(200, {"authDeviceKey": token})
        if parts[0] == "upload":
            msg = email.message_from_bytes(b"Content-Type: " + self.headers.get("Content-Type", "").encode()
                                           + b"\r\n\r\n" + data)
            saved = []
            for part in msg.walk() if msg.is_multipart() else []:
                name = part.get_filename()
                if name:
                    with open(os.path.join(st.uploads, os.path.basename(name)), "wb") as f:
                        f.write(part.get_payload(decode=True) or b"")
                    saved.append(os.path.basename(name))
            return self.reply(200 if saved else 400, {"files": saved})
        if len(parts) == 3 and parts[0] == "devices" and parts[2] == "commands":
            timeout = float(parse_qs(url.query).get("timeout", ["30"])[0])
            code, obj = st.command(parts[1], json.loads(data or b"{}"), timeout)
            return self.reply(code, obj)
        if len(parts) == 3 and parts[0] == "devices" and parts[2] in ("refuse", "accept"):
            with st.lock:
                (st.refused.add if parts[2] == "refuse" else st.refused.discard)(parts[1])
            return self.reply(200, {"refused": sorted(st.refused)})
        self.reply(404, {"error": "not found"})


def main():
    ap = argparse.ArgumentParser(description=__doc__)
    ap.add_argument("--port", type=int, default=18415)
    ap.add_argument("--broker-host", default="127.0.0.1")
    ap.add_argument("--broker-port", type=int, default=18830)
    ap.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "build"))
    ap.add_argument("--refuse", action="append", default=[], help="device id whose requests get 401")
    ap.add_argument("--quiet", action="store_true")
    args = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.state = State(args)
    threading.Thread(target=server.state.listen, daemon=True).start()
    print("DWS stand-in on http://127.0.0.1:%d (broker %s:%d)" % (args.port, args.broker_host, args.broker_port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
