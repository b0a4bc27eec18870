#!/bin/bash
# Stand-in setup: links the hardware-test stand-in script at the path the self-test runs.
set -e
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
chmod +x "$here/hwtest.sh"
mkdir -p /mnt/service/home/root
ln -sfn "$here/hwtest.sh" /mnt/service/home/root/hwtest.sh
