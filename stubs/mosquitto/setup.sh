#!/usr/bin/env bash
# Stands in for the DWS back office's MQTT broker: installs Debian's mosquitto (and
# mosquitto-clients) when missing and starts it in the background on 127.0.0.1:18830.
# Idempotent: a broker already answering on that port is left alone. Runnable from any cwd.
set -e
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PORT=18830
if ! command -v mosquitto >/dev/null 2>&1 && [ ! -x /usr/sbin/mosquitto ] || ! command -v mosquitto_pub >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mosquitto mosquitto-clients >/dev/null
fi
up() { mosquitto_sub -h 127.0.0.1 -p "$PORT" -t '$SYS/none' -E -W 2 >/dev/null 2>&1; }
if up; then echo "mosquitto already running on 127.0.0.1:$PORT"; exit 0; fi
mkdir -p "$DIR/build"
MOSQ="$(command -v mosquitto || echo /usr/sbin/mosquitto)"
setsid "$MOSQ" -c "$DIR/mosquitto.conf" >"$DIR/build/mosquitto.log" 2>&1 < /dev/null &
echo $! > "$DIR/build/mosquitto.pid"
for i in $(seq 1 50); do
    if up; then echo "mosquitto started on 127.0.0.1:$PORT (pid $(cat "$DIR/build/mosquitto.pid"))"; exit 0; fi
    sleep 0.2
done
echo "mosquitto did not start, see $DIR/build/mosquitto.log" >&2
exit 1
