#!/usr/bin/env bash
# ./run.sh test    builds everything, the stand-ins in stubs/ included, and runs all tests under Xvfb
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

build() {
  dotnet build MelreTo.sln
  mkdir -p build
  for lib in setupapi advapi32 ptymodem; do
    gcc -shared -fPIC -O2 -Wall -o "build/lib$lib.so" "stubs/Win32/$lib.c" -ldl
  done
}

# Mono finds setupapi.dll and advapi32.dll as build/lib*.so; ptymodem gives ptys modem lines.
stubbed() {
  LD_LIBRARY_PATH="$root/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" LD_PRELOAD="$root/build/libptymodem.so" \
    MONO_IOMAP=all "$@"
}

case "${1:-}" in
  test)
    build
    stubbed xvfb-run -a dotnet test MelreTo.sln --no-build
    ;;
  *)
    echo "usage: $0 test" >&2
    exit 2
    ;;
esac
