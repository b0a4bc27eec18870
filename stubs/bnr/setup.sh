#!/bin/sh
# Builds the stand-in of the bill recycler's native library (stubs/bnr/bnr.c) into
# stubs/bnr/build/libbnr.so, where the projects that use the BNR wrapper copy it from.
set -e
dir=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dir/build"
if [ ! -f "$dir/build/libbnr.so" ] || [ "$dir/bnr.c" -nt "$dir/build/libbnr.so" ]; then
    gcc -shared -fPIC -O2 -Wall -o "$dir/build/libbnr.so" "$dir/bnr.c" -lpthread
fi
