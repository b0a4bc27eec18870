#!/bin/bash
# Starts the note-recycler simulator (stand-in for the EBDS note recycler on a serial port) in the background,
# its pseudo-terminal linked at /dev/RALTAVIK and its control socket at /tmp/ebds-sim/ctl.sock. Idempotent.
#   setup.sh          start it (if not running)
#   setup.sh stop     stop it (communication loss)
set -e
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
LINK="${EBDS_LINK:-/dev/RALTAVIK}"
RUN=/tmp/ebds-sim
PIDFILE="$RUN/sim.pid"
mkdir -p "$RUN"
running() { [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; }

if [ "$1" = "stop" ]; then
    if running; then kill "$(cat "$PIDFILE")"; fi
    rm -f "$PIDFILE"
    exit 0
fi

if running && [ -e "$LINK" ] && [ -S "$RUN/ctl.sock" ]; then
    exit 0
fi
if running; then kill "$(cat "$PIDFILE")"; sleep 0.5; fi
nohup nice -n -10 python3 "$DIR/ebds_sim.py" --link "$LINK" --ctl "$RUN/ctl.sock" >"$RUN/sim.log" 2>&1 </dev/null &
echo $! >"$PIDFILE"
for _ in $(seq 50); do
    if [ -e "$LINK" ] && [ -S "$RUN/ctl.sock" ]; then
        echo "ebds simulator running on $LINK"
        exit 0
    fi
    sleep 0.1
done
echo "ebds simulator did not start, see $RUN/sim.log" >&2
exit 1
