"""What the programmer stand-ins (avrdude.py, dfu-util.py) share: a firmware image names its
version with the bytes FWVERSION: followed by the version, such as FWVERSION:1.3.0, anywhere in it."""
import re

# The file in the working directory through which dfu-util.py hands a version to a DFU-mode board.
DFU_REQUEST = "dfu-download"

MARK = re.compile(rb"FWVERSION:([0-9A-Za-z.\-]+)")


def version_of(image):
    """The version an image names, or None."""
    found = MARK.search(image)
    return found.group(1).decode("ascii") if found else None


def local_path(windows_path):
    """A path as the program passes it on Windows, backslashes and quotes included, for this machine."""
    return windows_path.strip('"').replace("\\", "/")
