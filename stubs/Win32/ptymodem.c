/* LD_PRELOAD stand-in for a USB serial port's modem lines. Mono's System.IO.Ports.SerialPort sets
 * DTR and RTS when it opens a port, which a pseudo-terminal refuses ("Inappropriate ioctl for
 * device"). On a pseudo-terminal, TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed here and keep
 * the lines' state, as they do on a USB serial port; every other call goes to the real ioctl.
 * Once its board is unplugged, a USB serial port fails its reads with an I/O error, where a
 * pseudo-terminal whose master has closed reads as the end of the file: read gives EIO there. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FDS 1024

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    int is_modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
    if (result == 0 || errno != ENOTTY || !is_modem || fd < 0 || fd >= MAX_FDS || !isatty(fd))
        return result;
    int *bits = (int *)arg;
    if (request == TIOCMGET)
        *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    else if (request == TIOCMSET)
        lines[fd] = *bits;
    else if (request == TIOCMBIS)
        lines[fd] |= *bits;
    else
        lines[fd] &= ~*bits;
    errno = 0;
    return 0;
}

ssize_t read(int fd, void *buf, size_t count)
{
    static ssize_t (*real_read)(int, void *, size_t);
    if (!real_read)
        real_read = (ssize_t (*)(int, void *, size_t))dlsym(RTLD_NEXT, "read");
    ssize_t result = real_read(fd, buf, count);
    /* isatty fails with EIO on a terminal that has hung up. */
    if (result != 0 || count == 0 || isatty(fd) || errno != EIO)
        return result;
    return -1;
}
