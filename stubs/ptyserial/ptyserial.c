/*
 * Stand-in for a serial port's modem lines, for tests only: a pseudo-terminal has no DTR, RTS
 * or other modem lines, so the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC requests that SerialPort
 * issues fail on it with ENOTTY. Loaded with LD_PRELOAD, this library keeps a set of modem bits
 * of its own for such a device and answers those requests from it; every other request, and
 * every device that has the lines, goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

static int modem_bits = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY && arg != NULL)
    {
        switch (request)
        {
        case TIOCMGET: *(int *)arg = modem_bits; return 0;
        case TIOCMSET: modem_bits = *(int *)arg; return 0;
        case TIOCMBIS: modem_bits |= *(int *)arg; return 0;
        case TIOCMBIC: modem_bits &= ~*(int *)arg; return 0;
        }
    }
    return rc;
}
