#!/bin/sh
# Builds the pty shim, then builds and tests the whole solution under Xvfb with the shim loaded.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
LD_PRELOAD="$PWD/stubs/bin/ptyshim.so" xvfb-run -a dotnet test --logger "console;verbosity=normal"
