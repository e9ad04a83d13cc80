#!/usr/bin/env bash
# Runs examples/Flash against the stand-in board: ./example.sh FIRMWARE
# A socat pair links one end as /dev/ttyUSB90, so that the port list shows it; stubs/Device answers on the
# other end and writes what it receives into a temporary folder.
set -euo pipefail
firmware=$(realpath "$1")
cd "$(dirname "$0")"
dotnet build examples/Flash -nologo -v q
mkdir -p build
gcc -shared -fPIC -O2 -o build/ptyserial.so stubs/ptyserial.c -ldl
export LD_PRELOAD="$PWD/build/ptyserial.so"
received=$(mktemp -d)
socat pty,raw,echo=0,link=/dev/ttyUSB90 pty,raw,echo=0,link="$received/board" &
socat_pid=$! board_pid=
trap 'kill $board_pid $socat_pid 2>/dev/null || true; wait' EXIT
while [ ! -e /dev/ttyUSB90 ] || [ ! -e "$received/board" ]; do sleep 0.1; done
mono stubs/Device/bin/Debug/net48/Device.exe "$received/board" "$received" &
board_pid=$!
sleep 1
mono examples/Flash/bin/Debug/net48/Flash.exe /dev/ttyUSB90 "$firmware"
echo "The board received: $received/$(basename "$firmware")"
