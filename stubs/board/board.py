#!/usr/bin/env python3
"""Stand-in for one LORVIVIO board (no board exists on this machine): it acts as the board on a
pseudo-terminal.

Its serial port is a pty whose slave is linked under the port name (COM7, say) in the working
directory, where Mono opens "COM7"; while it is plugged in, its line stands in the device file that
WIN32_STUB_DEVICES names (see stubs/Win32/setupapi.c). While its port is open it sends its
identification line about once a second. It prints each "!v <variant>" and "!e <encoder> <div>"
line it receives and keeps the variant. When its port is set to 1200 baud it reboots into the mode
--boot names: the Arduino bootloader (USB 2341:0036 on --bootport) or DFU mode (USB 32b6:0800, no
port). There the programmer stand-ins (avrdude.py, dfu-util.py) flash it, and it comes back as
before, reporting the flashed version; unflashed, it comes back with its old version after 15 s.
"""
import argparse
import fcntl
import os
import pty
import select
import signal
import sys
import termios
import time
import tty

from firmware import DFU_REQUEST

PREFIX = "####PrilaVia#"
BOOTLOADER_ID = "USB\\VID_2341&PID_0036"
DFU_ID = "USB\\VID_32B6&PID_0800"
BOOT_TIMEOUT = 15


def edit_devices(path, remove=None, add=None):
    """Replaces the line `remove` of the device file by `add`, under a lock, in one rename."""
    with open(path + ".lock", "a") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        lines = open(path).read().splitlines() if os.path.exists(path) else []
        lines = [line for line in lines if line != remove] + ([add] if add else [])
        tmp = "%s.%d" % (path, os.getpid())
        with open(tmp, "w") as f:
            f.write("".join(line + "\n" for line in lines))
        os.replace(tmp, path)


class Port:
    """A pty linked under a port name in the working directory."""

    def __init__(self, name):
        self.name = name
        self.master, slave = pty.openpty()
        tty.setraw(slave)
        path = os.ttyname(slave)
        os.close(slave)
        os.set_blocking(self.master, False)
        if os.path.lexists(name):
            os.unlink(name)
        os.symlink(path, name)
        self.pending = b""

    def is_open(self):
        # A master reports a hang-up while nobody holds its slave open.
        poller = select.poll()
        poller.register(self.master, select.POLLIN)
        return not any(events & select.POLLHUP for _, events in poller.poll(0))

    def baud_1200(self):
        try:
            return termios.tcgetattr(self.master)[5] == termios.B1200
        except termios.error:
            return False

    def lines(self):
        try:
            self.pending += os.read(self.master, 4096)
        except OSError:
            pass
        *done, self.pending = self.pending.split(b"\n")
        return [line.strip(b"\r").decode("ascii", "replace") for line in done]

    def send(self, text):
        try:
            os.write(self.master, (text + "\n").encode("ascii"))
        except OSError:
            pass

    def close(self):
        if os.path.lexists(self.name):
            os.unlink(self.name)
        os.close(self.master)


class Board:
    def __init__(self, args):
        self.args = args
        self.version = args.version
        self.variant = "standard"
        self.port = None
        self.line = None

    def plug(self, hwid, port_name):
        self.port = Port(port_name) if port_name else None
        self.line = "USB %s %s" % (hwid, port_name or "-")
        edit_devices(self.args.devices, add=self.line)

    def unplug(self):
        edit_devices(self.args.devices, remove=self.line)
        if self.port:
            self.port.close()
        self.port = None

    def say(self, text):
        print("%s: %s" % (self.args.port, text), flush=True)

    def run(self):
        self.plug(self.args.usb, self.args.port)
        self.say("application %s" % self.version)
        mode, last_sent, booted = "application", 0.0, 0.0
        while True:
            time.sleep(0.02)
            now = time.monotonic()
            if mode == "application":
                if not self.port.is_open():
                    last_sent = 0.0
                elif not self.args.silent and now - last_sent >= 1:
                    self.port.send("%s%s#%s#%s" % (PREFIX, self.args.type, self.variant, self.version))
                    last_sent = now
                for line in self.port.lines():
                    if line.startswith("!v "):
                        self.variant = line[3:].strip()
                        self.say("variant " + self.variant)
                    elif line.startswith("!e "):
                        self.say("encoder " + line[3:].strip())
                if self.port.baud_1200():
                    self.unplug()
                    time.sleep(0.3)
                    if self.args.boot == "arduino":
                        self.plug(BOOTLOADER_ID, self.args.bootport)
                    else:
                        self.plug(DFU_ID, None)
                    mode, booted = self.args.boot, now
                    self.say(mode + " mode")
                continue
            flashed = None
            if mode == "arduino":
                for line in self.port.lines():
                    if line.startswith("FLASH "):
                        flashed = line[6:].strip()
                        self.port.send("OK")
            elif os.path.exists(DFU_REQUEST):
                with open(DFU_REQUEST) as f:
                    flashed = f.read().strip()
                os.unlink(DFU_REQUEST)
            if flashed or now - booted > BOOT_TIMEOUT:
                time.sleep(0.1)
                self.unplug()
                self.version = flashed or self.version
                time.sleep(0.3)
                self.plug(self.args.usb, self.args.port)
                mode = "application"
                self.say("application %s" % self.version)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", required=True, help="port name, such as COM7")
    parser.add_argument("--type", required=True, help="the device type it identifies as")
    parser.add_argument("--version", required=True, help="firmware version, such as 1.2.0 or 1.2.0-B2")
    parser.add_argument("--usb", required=True, help="hardware id, such as USB\\VID_2341&PID_8036&MI_00")
    parser.add_argument("--boot", choices=["arduino", "dfu"], default="arduino")
    parser.add_argument("--bootport", default="COM99", help="the Arduino bootloader's port name")
    parser.add_argument("--silent", action="store_true", help="never send the identification line")
    parser.add_argument("--devices", default=os.environ.get("WIN32_STUB_DEVICES"))
    args = parser.parse_args()
    board = Board(args)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        board.run()
    finally:
        if board.line:
            board.unplug()


if __name__ == "__main__":
    main()
