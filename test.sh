#!/usr/bin/env bash
# Builds everything, prepares the stand-ins (stubs/*/setup.sh) and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
shopt -s nullglob
for s in stubs/*/setup.sh; do bash "$s"; done
dotnet build CashDevice.slnx
dotnet test CashDevice.slnx --no-build -m:1 "$@"
