#!/usr/bin/env python3
# Stand-in for the POS client of the PriteVik server: connects to the server's port until it is
# sent a key (the server only sends one in trusted mode), prints that key and exits.
import socket, sys, time

host = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
port = int(sys.argv[2]) if len(sys.argv) > 2 else 50000
deadline = time.time() + (float(sys.argv[3]) if len(sys.argv) > 3 else 60)

while time.time() < deadline:
    try:
        with socket.create_connection((host, port), timeout=5) as s:
            data = s.makefile("rb").readline().strip()
        if data:
            print("POS received key: " + data.decode("ascii"), flush=True)
            sys.exit(0)
    except OSError:
        pass
    time.sleep(0.2)
print("POS: no key received", flush=True)
sys.exit(1)
