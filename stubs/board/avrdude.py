#!/usr/bin/env python3
"""Stand-in for avrdude (Loader\\avrdude.exe), which needs a real board: it checks the command line
that AvrdudeProgrammer builds, reads the Intel HEX file (every record's checksum must hold), and
hands the version the image names (firmware.py) to the board stand-in (board.py) in bootloader mode
on the given port, which then comes back in application mode with it. A bad command line, a bad
file or no bootloader on the port gives a non-zero exit."""
import os
import re
import select
import sys
import time
import tty

sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
from firmware import local_path, version_of  # noqa: E402


def fail(message):
    print("avrdude: " + message, file=sys.stderr)
    sys.exit(1)


def read_hex(path):
    image = bytearray()
    try:
        lines = open(path).read().split()
    except OSError as e:
        fail("can't open input file %s: %s" % (path, e.strerror))
    for number, line in enumerate(lines, 1):
        try:
            record = bytes.fromhex(line[1:]) if line.startswith(":") else b""
        except ValueError:
            record = b""
        if len(record) < 5 or len(record) != record[0] + 5 or sum(record) & 0xFF:
            fail("invalid record at line %d of %s" % (number, path))
        if record[3] == 0:
            image += record[4:-1]
        elif record[3] == 1:
            return bytes(image)
    fail("no end-of-file record in " + path)


def main():
    options = dict(re.match(r"-([a-zA-Z])(.*)", a).groups() for a in sys.argv[1:] if re.match(r"-[a-zA-Z]", a))
    if not options.get("p") or not options.get("c") or not options.get("b", "").isdigit() or "D" not in options:
        fail("usage: avrdude -v -p<part> -c<programmer> -P<port> -b<baud> -D -Uflash:w:<file>:i")
    # "\\.\COM8" (or "\.\COM8", as Mono splits the command line) names COM8.
    port = re.sub(r"^\\+\.\\", "", options.get("P", "").strip('"'))
    memory = re.match(r"flash:w:(.+):i$", options.get("U", ""))
    if not port or not memory:
        fail("no port or no flash:w:<file>:i operation")
    image = read_hex(local_path(memory.group(1)))
    version = version_of(image)
    if not version:
        fail("the image names no firmware version")
    print("avrdude: Version 6.3 (stand-in)")
    print("         Using Port                    : %s" % port)
    print("         Using Programmer              : %s" % options["c"])
    print("         Overriding Baud Rate          : %s" % options["b"])
    try:
        fd = os.open(port, os.O_RDWR | os.O_NOCTTY)
    except OSError as e:
        fail("ser_open(): can't open device \"%s\": %s" % (port, e.strerror))
    tty.setraw(fd)
    os.write(fd, ("FLASH %s\n" % version).encode("ascii"))
    reply, deadline = b"", time.monotonic() + 5
    while b"OK" not in reply and time.monotonic() < deadline:
        if select.select([fd], [], [], 0.1)[0]:
            try:
                reply += os.read(fd, 64)
            except OSError:
                break
    os.close(fd)
    if b"OK" not in reply:
        fail("butterfly_recv(): programmer is not responding")
    print("avrdude: Device signature = 0x1e9587 (probably %s)" % options["p"])
    print("avrdude: writing flash (%d bytes):" % len(image))
    print("avrdude: %d bytes of flash written" % len(image))
    print("avrdude done.  Thank you.")


if __name__ == "__main__":
    main()
