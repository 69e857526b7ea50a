#!/usr/bin/env python3
"""Stand-in for dfu-util (Loader\\dfu-util.exe), which needs a real board. "--device V:P -l" prints a
"Found DFU:" line only while a DFU-mode board (board.py) stands in the device file that
WIN32_STUB_DEVICES names. "--device V:P -D <file> -R" reads the file, and hands the version the image
names (firmware.py) to that board through the file dfu-download in the working directory; the board
takes it and comes back in application mode with that version. A bad command line, a bad file or no
board gives a non-zero exit."""
import os
import sys
import time

sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
from firmware import DFU_REQUEST, local_path, version_of  # noqa: E402


def fail(message):
    print("dfu-util: " + message, file=sys.stderr)
    sys.exit(74)


def dfu_present(vid, pid):
    path = os.environ.get("WIN32_STUB_DEVICES", "")
    lines = open(path).read().split("\n") if os.path.exists(path) else []
    return any(("VID_%s&PID_%s" % (vid, pid)).upper() in line.upper() for line in lines)


def main():
    args = sys.argv[1:]
    if len(args) < 3 or args[0] != "--device" or args[2] not in ("-l", "-D"):
        fail("usage: dfu-util --device V:P (-l | -D <file> -R)")
    vid, _, pid = args[1].replace("0x", "").partition(":")
    print("dfu-util 0.9 (stand-in)")
    present = dfu_present(vid, pid)
    if args[2] == "-l":
        if present:
            print('Found DFU: [%s:%s] ver=0200, devnum=5, cfg=1, intf=0, alt=0, name="@Internal Flash"' % (vid, pid))
        return
    if len(args) < 4:
        fail("-D needs a file")
    try:
        image = open(local_path(args[3]), "rb").read()
    except OSError as e:
        fail("cannot open %s: %s" % (args[3], e.strerror))
    version = version_of(image)
    if not version:
        fail("the image names no firmware version")
    if not present:
        fail("No DFU capable USB device available")
    with open(DFU_REQUEST + ".tmp", "w") as f:
        f.write(version)
    os.replace(DFU_REQUEST + ".tmp", DFU_REQUEST)
    deadline = time.monotonic() + 5
    while os.path.exists(DFU_REQUEST) and time.monotonic() < deadline:
        time.sleep(0.05)
    if os.path.exists(DFU_REQUEST):
        os.unlink(DFU_REQUEST)
        fail("Error during download")
    print("Download\t[=========================] 100%%        %d bytes" % len(image))
    print("Download done.")
    if "-R" in args:
        print("Resetting USB to switch back to runtime mode")


if __name__ == "__main__":
    main()
