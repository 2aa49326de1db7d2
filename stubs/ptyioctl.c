/* LD_PRELOAD library: it lets Mono's SerialPort open a pseudo-terminal (for example the one of
 * stubs/device.py) for tests and tries here. SerialPort.Open reads and sets the modem lines
 * (TIOCMGET/TIOCMSET), which a pseudo-terminal refuses, so Open fails with "Inappropriate ioctl
 * for device". This ioctl passes every call to the real one; only when one of the modem-line
 * requests fails on a terminal with ENOTTY or EINVAL does it report success (TIOCMGET: no lines).
 * For a speed that has no B constant (14400, 28800, 76800, 250000, 500000), SerialPort sets B38400
 * and then a custom divisor with TIOCGSERIAL/TIOCSSERIAL, which a pseudo-terminal refuses too:
 * there TIOCGSERIAL answers a baud_base that divides every speed of BoudrateConst exactly, and
 * TIOCSSERIAL with ASYNC_SPD_CUST sets the terminal's speed to baud_base / custom_divisor
 * (TCSETS2 with BOTHER), so the device stand-in sees the speed the program chose.
 * Use: LD_PRELOAD=/path/to/libptyioctl.so mono Program.exe */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <asm/termbits.h>
#include <linux/serial.h>

#define BAUD_BASE 144000000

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
    if (r < 0 && (e == ENOTTY || e == EINVAL) && arg && isatty(fd)) {
        if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) {
            if (request == TIOCMGET)
                *(int *)arg = 0;
            return 0;
        }
        if (request == TIOCGSERIAL) {
            memset(arg, 0, sizeof(struct serial_struct));
            ((struct serial_struct *)arg)->baud_base = BAUD_BASE;
            return 0;
        }
        if (request == TIOCSSERIAL) {
            struct serial_struct *ser = arg;
            struct termios2 t;
            if ((ser->flags & ASYNC_SPD_MASK) != ASYNC_SPD_CUST || ser->custom_divisor <= 0
                || real_ioctl(fd, TCGETS2, &t) < 0)
                return 0;
            t.c_cflag = (t.c_cflag & ~CBAUD) | BOTHER;
            t.c_ispeed = t.c_ospeed = BAUD_BASE / ser->custom_divisor;
            return real_ioctl(fd, TCSETS2, &t);
        }
    }
    errno = e;
    return r;
}
