#!/usr/bin/env python3
# Stand-in for the note recycler on its serial port: a device simulator speaking EBDS on a pseudo-terminal
# linked at the port the driver opens (default /dev/RALTAVIK). A local control socket inserts notes and reads counts:
#   ebds_sim.py [--link PATH] [--ctl SOCKET]          run the simulator
#   ebds_sim.py --ctl SOCKET insert CH [CH...] | state | reset | off | on | quit
# (off: the device is powered off and answers nothing, the port stays; on: powered up again, counts kept)
import argparse
import fcntl
import json
import os
import select
import signal
import socket
import struct
import sys
import termios
import tty

IDLING, ACCEPTING, ESCROWED, STACKING, STACKED, RETURNING, RETURNED = 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40
REJECTED, CASHBOX_PRESENT = 0x200, 0x1000
NONE, ESCROW_TO_RECYCLER, RECYCLER_TO_CASHBOX, RECYCLER_TO_CUSTOMER = 0, 1, 2, 3
AUX, EXT = 0x60, 0x70
(SUB_STATUS, SUB_TABLE, SUB_ENABLES, SUB_DISPENSE, SUB_FLOAT, SUB_CANCEL, SUB_MISSING,
 SUB_PHYSICAL_STATUS, SUB_ORDER_CONTENT, SUB_SUMMARY) = range(0x10, 0x1A)
STACK_TO_RECYCLER = 2
BASE_VALUES = ["005", "010", "020", "050", "100", "200", "500"]  # EUR, exponent 0
CAPACITY = 60
IDENTITY = {0x04: "SCR-SIM", 0x05: "SIM00000001", 0x06: "BOOT-1.00", 0x07: "APP-1.00",
            0x08: "EUR", 0x09: "VAR-1.00", 0x0F: "0001"}
RETURNED_POLLS = 10  # polls before the customer takes a returned note


def frame(payload):
    body = bytes([len(payload) + 4]) + payload
    chk = 0
    for b in body:
        chk ^= b
    return b"\x02" + body + bytes([0x03, chk])


class Recycler:
    def __init__(self):
        self.level = [10, 10, 0, 0, 0, 0, 0]
        self.cashbox = [0] * 7
        self.recycling = 0x03
        self.enables = 0
        self.cmd = None       # latched order for the escrowed note
        self.inlet = []       # notes waiting to be inserted (channels)
        self.ops = []         # queued dispense/float operations
        self.seq = None       # running sequence: yields (status, routing, record channel) per poll
        self.cancel = False
        self.last_move = [0] * 7
        self.config = {}
        self.current = (IDLING | CASHBOX_PRESENT, NONE, 0)
        self.last = (None, None)
        self.powered = True

    def record(self, ch):
        if not 1 <= ch <= 7:
            return bytes(14)
        level = self.level[ch - 1]
        flags = ((self.recycling >> (ch - 1)) & 1) | (2 if level >= CAPACITY else 0) | (4 if level == 0 else 0)
        return bytes([flags, 0, level, CAPACITY, ch]) + b"EUR" + BASE_VALUES[ch - 1].encode() + b"+00"

    def insert(self, ch):
        self.cmd = None
        yield (ACCEPTING | CASHBOX_PRESENT, NONE, 0)
        if not (self.enables >> (ch - 1)) & 1:
            yield (IDLING | REJECTED | CASHBOX_PRESENT, NONE, 0)
            return
        while self.cmd is None:
            yield (ESCROWED | CASHBOX_PRESENT, NONE, ch)
        cmd, self.cmd = self.cmd, None
        if cmd == "return":
            yield (RETURNING | CASHBOX_PRESENT, NONE, ch)
            for _ in range(RETURNED_POLLS):
                yield (IDLING | RETURNED | CASHBOX_PRESENT, NONE, ch)
            return
        yield (STACKING | CASHBOX_PRESENT, NONE, ch)
        if cmd == "recycler" and (self.recycling >> (ch - 1)) & 1 and self.level[ch - 1] < CAPACITY:
            self.level[ch - 1] += 1
            routing = ESCROW_TO_RECYCLER
        else:
            self.cashbox[ch - 1] += 1
            routing = NONE
        yield (IDLING | STACKED | CASHBOX_PRESENT, routing, ch)

    def move(self, ch, count, to_cashbox):
        """Dispense count notes of channel ch to the customer, or float them to the cashbox."""
        self.cancel = False
        self.last_move = [0] * 7
        yield (CASHBOX_PRESENT, NONE, 0)
        for _ in range(count):
            if self.cancel or not 1 <= ch <= 7 or self.level[ch - 1] == 0:
                return
            yield ((STACKING if to_cashbox else RETURNING) | CASHBOX_PRESENT, NONE, ch)
            self.level[ch - 1] -= 1
            self.last_move[ch - 1] += 1
            if to_cashbox:
                self.cashbox[ch - 1] += 1
                yield (IDLING | STACKED | CASHBOX_PRESENT, RECYCLER_TO_CASHBOX, ch)
            else:
                yield (RETURNED | CASHBOX_PRESENT, RECYCLER_TO_CUSTOMER, ch)

    def poll(self, data0, data1, control):
        self.enables = data0 & 0x7F
        if control == STACK_TO_RECYCLER:
            self.cmd = "recycler"
        elif data1 & 0x20:
            self.cmd = "cashbox"
        elif data1 & 0x40:
            self.cmd = "return"
        if self.seq is None and (self.ops or self.inlet):
            self.seq = self.ops.pop(0) if self.ops else self.insert(self.inlet.pop(0))
        self.current = (IDLING | CASHBOX_PRESENT, NONE, 0)
        if self.seq is not None:
            try:
                self.current = next(self.seq)
            except StopIteration:
                self.seq = None
        return self.current

    def extended(self, req):
        sub, args = req[1], req[5:] + bytes(2)
        state, ext = self.current, b""
        if sub == SUB_STATUS:
            state = self.poll(req[2], req[3], args[0])
            ext = self.record(state[2])
        elif sub == SUB_TABLE:
            ext = self.record(args[0])
        elif sub == SUB_ENABLES:
            self.recycling = args[0] & 0x7F
            ext = b"\x01"
        elif sub in (SUB_DISPENSE, SUB_FLOAT):
            self.ops.append(self.move(args[0], args[1], sub == SUB_FLOAT))
        elif sub == SUB_CANCEL:
            self.cancel = True
            self.ops.clear()
        elif sub == SUB_SUMMARY:
            ext = bytes(self.last_move)
        elif sub in (SUB_MISSING, SUB_PHYSICAL_STATUS, SUB_ORDER_CONTENT):
            ext = bytes(7)
        status = state[0]
        return req[:2] + bytes([status & 0x7F, (status >> 8) & 0x7F, (status >> 16) & 0x7F, (status >> 24) & 0x7F,
                                state[1], 0]) + ext

    def auxiliary(self, req):
        code = req[3]
        if code in IDENTITY:
            return req[:1] + IDENTITY[code].encode()
        if code == 0x26:  # query customer configuration option
            return req[:1] + bytes([0, self.config.get(req[1], 0)])
        if code == 0x25:  # set customer configuration option
            self.config[req[1]] = req[2]
        elif code == 0x7F:  # soft reset: drop what is in progress
            self.seq, self.ops, self.cmd = None, [], None
        return req[:1] + b"\x00"  # also bezel and hardware status (no jam)

    def handle(self, req):
        if req == self.last[0]:  # same ACK and bytes: the reply was lost, resend it without acting
            return self.last[1]
        kind = req[0] & 0xF0
        if kind == EXT and len(req) >= 5:
            reply = self.extended(req)
        elif kind == AUX and len(req) >= 4:
            reply = self.auxiliary(req)
        else:
            reply = req[:1]
        self.last = (req, reply)
        return reply

    def control(self, line):
        words = line.split()
        if not words:
            return "error"
        if words[0] == "insert":
            self.inlet.extend(int(w) for w in words[1:])
        elif words[0] == "state":
            return json.dumps({"level": self.level, "cashbox": self.cashbox, "recycling": self.recycling,
                               "enables": self.enables, "inlet": len(self.inlet), "busy": self.seq is not None})
        elif words[0] == "reset":
            self.__init__()
        elif words[0] in ("off", "on"):
            self.powered = words[0] == "on"
            self.seq, self.ops, self.cmd, self.last = None, [], None, (None, None)
        elif words[0] == "quit":
            raise SystemExit(0)
        else:
            return "error"
        return "ok"


def run(link, ctl):
    master, slave = os.openpty()
    tty.setraw(slave)
    # A pty keeps CS8 whatever is asked, and .NET's SerialPort fails to open one still at the settings its
    # last open left (9600 baud, clocal): the settings of a fresh pty are put back at every turn of the loop.
    fresh = termios.tcgetattr(slave)
    os.set_blocking(master, False)
    tmp = link + ".new"
    if os.path.lexists(tmp):
        os.remove(tmp)
    os.symlink(os.ttyname(slave), tmp)
    os.replace(tmp, link)
    if os.path.exists(ctl):
        os.remove(ctl)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(ctl)
    server.listen(5)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device, buf = Recycler(), b""
    try:
        while True:
            ready, _, _ = select.select([master, server], [], [], 0.5)
            if server in ready:
                conn, _ = server.accept()
                with conn:
                    conn.settimeout(2)
                    try:
                        conn.sendall((device.control(conn.recv(256).decode()) + "\n").encode())
                    except OSError:
                        pass
            if master in ready:
                try:
                    buf += os.read(master, 1024)
                except OSError:
                    continue
                while True:
                    start = buf.find(b"\x02")
                    if start < 0:
                        buf = b""
                        break
                    buf = buf[start:]
                    if len(buf) < 2 or len(buf) < buf[1]:
                        break
                    n = buf[1]
                    if n < 5:
                        buf = buf[1:]
                        continue
                    packet, buf = buf[:n], buf[n:]
                    chk = 0
                    for b in packet[1:n - 2]:
                        chk ^= b
                    if packet[n - 2] != 0x03 or packet[n - 1] != chk or not device.powered:
                        continue
                    # a repeat sent while the last reply is still unread gets that reply, not a second copy
                    unread = struct.unpack("i", fcntl.ioctl(slave, termios.FIONREAD, b"\0\0\0\0"))[0]
                    if unread and packet[2:n - 2] == device.last[0]:
                        continue
                    os.write(master, frame(device.handle(packet[2:n - 2])))
            termios.tcsetattr(slave, termios.TCSANOW, fresh)
    finally:
        for path in (link, ctl):
            try:
                if path == ctl or os.readlink(path) == os.ttyname(slave):
                    os.remove(path)
            except OSError:
                pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--link", default="/dev/RALTAVIK")
    parser.add_argument("--ctl", default="/tmp/ebds-sim/ctl.sock")
    parser.add_argument("command", nargs="*")
    args = parser.parse_args()
    if args.command:
        with socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as s:
            s.connect(args.ctl)
            s.sendall(" ".join(args.command).encode())
            print(s.recv(4096).decode().strip())
        return
    run(args.link, args.ctl)


if __name__ == "__main__":
    main()
