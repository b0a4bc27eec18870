#!/bin/bash
# Stand-in for the device's hardware-test script (/mnt/service/home/root/hwtest.sh).
# --helpjson prints the test catalogue; a test name runs that test on this machine and exits 0 when it passes.
# Settings: HWTEST_DIR (folder for the disk test), HWTEST_USB_DIR (USB device list), HWTEST_MIN_RAM_KB.

CATALOG='[{"test":"test_RAM","hw":["CX1","CX2"]},{"test":"test_DISK","hw":["CX1","CX2"]},{"test":"test_USB CLS","hw":["CX1"]},{"test":"test_RTC","hw":["CX2"]}]'

pass() { printf '\033[32mPASS\033[0m %s\n' "$1"; exit 0; }
fail() { printf '\033[31mFAIL\033[0m %s\n' "$1"; exit 1; }

test_ram() {
    local avail min
    avail=$(awk '/^MemAvailable:/ {print $2}' /proc/meminfo)
    min=${HWTEST_MIN_RAM_KB:-65536}
    [ -n "$avail" ] || fail "RAM: no MemAvailable in /proc/meminfo"
    [ "$avail" -ge "$min" ] || fail "RAM: ${avail} kB available, ${min} kB needed"
    # write a pattern into memory-backed storage and read it back
    local f want got
    f=$(mktemp -p /dev/shm 2>/dev/null || mktemp) || fail "RAM: no scratch file"
    want=$(head -c 1048576 /dev/urandom | tee "$f" | sha256sum); got=$(sha256sum < "$f"); rm -f "$f"
    [ "$want" = "$got" ] || fail "RAM: pattern mismatch"
    pass "RAM ${avail} kB available"
}

test_disk() {
    local dir=${HWTEST_DIR:-/tmp} f want got
    mkdir -p "$dir" 2>/dev/null || fail "DISK: cannot create $dir"
    f="$dir/hwtest.$$"
    want=$(head -c 1048576 /dev/urandom | tee "$f" 2>/dev/null | sha256sum)
    [ -f "$f" ] || fail "DISK: cannot write $dir"
    sync "$f" 2>/dev/null
    got=$(sha256sum < "$f"); rm -f "$f"
    [ "$want" = "$got" ] || fail "DISK: read back differs in $dir"
    pass "DISK $dir"
}

test_usb() {
    local dir=${HWTEST_USB_DIR:-/sys/bus/usb/devices} n
    n=$(ls -1 "$dir" 2>/dev/null | wc -l)
    [ "$n" -gt 0 ] || fail "USB $1: no device in $dir"
    pass "USB $1: $n device(s)"
}

test_rtc() {
    local year
    year=$(date +%Y)
    [ "$year" -ge 2020 ] || fail "RTC: clock not set ($year)"
    pass "RTC $(date -u +%FT%TZ)"
}

case "$1" in
    --helpjson) echo "$CATALOG" ;;
    test_RAM) test_ram ;;
    test_DISK) test_disk ;;
    "test_USB "*) test_usb "${1#test_USB }" ;;
    test_RTC) test_rtc ;;
    *) echo "unknown test [$1]"; exit 2 ;;
esac
