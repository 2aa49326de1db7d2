/* LD_PRELOAD library: it lets Mono's SerialPort open a pseudo-terminal (for example the one of
 * stubs/device.py) for tests and tries here. SerialPort.Open reads and sets the modem lines
 * (TIOCMGET/TIOCMSET), which a pseudo-terminal refuses, so Open fails with "Inappropriate ioctl
 * for device". This ioctl passes every call to the real one; only when one of the modem-line
 * requests fails on a terminal with ENOTTY or EINVAL does it report success (TIOCMGET: no lines).
 * Use: LD_PRELOAD=/path/to/libptyioctl.so mono Program.exe */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <unistd.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int r, e;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    r = real_ioctl(fd, request, arg);
    e = errno;
    if (r < 0 && (e == ENOTTY || e == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && isatty(fd)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    errno = e;
    return r;
}
