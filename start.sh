#!/usr/bin/env bash
# Builds the host and its plug-ins, prepares the stand-ins (stubs/*/setup.sh) and starts the host.
# Plug-in settings are read from AdaptersPlugin/Plugins/<PluginName>.json.
set -euo pipefail
cd "$(dirname "$0")"
shopt -s nullglob
for s in stubs/*/setup.sh; do bash "$s"; done
dotnet build CashDevice.slnx >/dev/null
cd AdaptersPlugin/bin/Debug/net10.0
exec dotnet AdaptersPlugin.dll
