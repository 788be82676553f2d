#!/usr/bin/env bash
# Builds every project and runs all tests. The job tests talk to the device stand-in over a
# virtual null-modem cable (socat), which needs the pty ioctl shim preloaded. SerialPort.GetPortNames
# lists no pty, so the tests run in a private mount namespace where a tmpfs on /sys/class/tty holds
# ttyS0/device/id: /dev/ttyS0 is then listed, and the automatic-update test binds its cable end onto it.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/ptyioctl/libptyioctl.so stubs/ptyioctl/ptyioctl.c -ldl
export LD_PRELOAD="$PWD/stubs/ptyioctl/libptyioctl.so"
exec unshare -m bash -c 'mount -t tmpfs none /sys/class/tty && mkdir -p /sys/class/tty/ttyS0/device &&
    touch /sys/class/tty/ttyS0/device/id && dotnet test EcoUpdater.sln "$@"' bash "$@"
