#!/bin/sh
# Builds the stand-in of the coin system's native libraries (CLSAPI.dll + HIDUSB.dll, see clsapi.c)
# into stubs/cls/build, under the file names .NET's DllImport probes for "CLSAPI.dll"/"HIDUSB.dll".
set -e
dir=$(cd "$(dirname "$0")" && pwd)
command -v gcc >/dev/null 2>&1 || { apt-get update -qq && apt-get install -y -qq gcc libc6-dev >/dev/null; }
mkdir -p "$dir/build"
gcc -shared -fPIC -O2 -Wall -o "$dir/build/CLSAPI.dll" "$dir/clsapi.c" -lpthread
ln -sf CLSAPI.dll "$dir/build/HIDUSB.dll"
