#!/usr/bin/env bash
# Builds every project and runs all tests. The job tests talk to the device stand-in over a
# virtual null-modem cable (socat), which needs the pty ioctl shim preloaded.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/ptyioctl/libptyioctl.so stubs/ptyioctl/ptyioctl.c -ldl
export LD_PRELOAD="$PWD/stubs/ptyioctl/libptyioctl.so"
dotnet test EcoUpdater.sln "$@"
