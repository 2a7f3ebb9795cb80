/* Stand-in for the modem-control lines of a real serial port, needed only for pseudo-terminals
 * under Mono. A pty has no modem lines, so Mono's SerialPort.Open fails there. Loaded with
 * LD_PRELOAD, this wraps ioctl: where the real call fails with ENOTTY for TIOCMGET, TIOCMSET,
 * TIOCMBIS or TIOCMBIC, it answers success (and no lines for TIOCMGET). It changes nothing else. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
