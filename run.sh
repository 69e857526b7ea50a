#!/usr/bin/env bash
# ./run.sh test    builds everything, the stand-ins in stubs/ included, and runs all tests under Xvfb
# ./run.sh start   builds, lays out run/ as the program's working directory, starts a board stand-in
#                  for each sample product and runs the program there (under Xvfb without a DISPLAY)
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
  start)
    build
    work=$root/run
    rm -rf "$work"
    mkdir -p "$work/Loader"
    cp -r MelreTo/data/. "$work/"
    # Mono looks for "./Loader\avrdude.exe" under that name but starts Loader/avrdude.exe.
    for tool in avrdude dfu-util; do
      ln -s "$root/stubs/board/$tool.py" "$work/Loader/$tool.exe"
      ln -s "$root/stubs/board/$tool.py" "$work/Loader\\$tool.exe"
    done
    export WIN32_STUB_DEVICES=$work/devices.txt
    cd "$work"
    board=$root/stubs/board/board.py
    pids=()
    python3 "$board" --port COM7 --type Rover --version 1.2.0 --usb 'USB\VID_2341&PID_8036&MI_00' --bootport COM8 & pids+=($!)
    python3 "$board" --port COM9 --type Arm --version 2.0.0 --usb 'USB\VID_32B6&PID_0801&MI_00' --boot dfu & pids+=($!)
    python3 "$board" --port COM11 --type Sense --version 1.1.0 --usb 'USB\VID_2341&PID_8037&MI_00' --bootport COM12 & pids+=($!)
    trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
    if [ -n "${DISPLAY:-}" ]; then
      stubbed mono "$root/MelreTo/bin/Debug/net48/MelreTo.exe"
    else
      stubbed xvfb-run -a mono "$root/MelreTo/bin/Debug/net48/MelreTo.exe"
    fi
    ;;
  *)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
