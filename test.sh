#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, with the pty shim of stubs/ptyserial.c preloaded.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build
gcc -shared -fPIC -O2 -o build/ptyserial.so stubs/ptyserial.c -ldl
LD_PRELOAD="$PWD/build/ptyserial.so" dotnet test tests "$@"
