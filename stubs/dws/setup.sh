#!/usr/bin/env bash
# Stands in for the DWS back office: starts the broker (../mosquitto/setup.sh) and the REST
# stand-in dws_server.py in the background on 127.0.0.1:18415. Idempotent; runnable from any cwd.
set -e
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PORT=18415
bash "$DIR/../mosquitto/setup.sh"
up() { python3 -c "import urllib.request,sys; urllib.request.urlopen('http://127.0.0.1:$PORT/uploads', timeout=2)" >/dev/null 2>&1; }
if up; then echo "DWS stand-in already running on 127.0.0.1:$PORT"; exit 0; fi
mkdir -p "$DIR/build"
setsid python3 "$DIR/dws_server.py" --port "$PORT" --quiet >"$DIR/build/dws.log" 2>&1 < /dev/null &
echo $! > "$DIR/build/dws.pid"
for i in $(seq 1 50); do
    if up; then echo "DWS stand-in started on 127.0.0.1:$PORT (pid $(cat "$DIR/build/dws.pid"))"; exit 0; fi
    sleep 0.2
done
echo "DWS stand-in did not start, see $DIR/build/dws.log" >&2
exit 1
