/* Stand-in for the FTDI D2XX library (FTD2XX.dll), for trying and testing the programs here.
 * It drives the terminal named by the environment variable FTD2XX_PORT (for example the
 * pseudo-terminal of stubs/device.py) instead of a USB device. Only the calls that
 * 003_Communication/src/Connection.cs makes are provided; every call returns 0 on success.
 * Mono 6 loads [DllImport("FTD2XX.dll")] from the program's folder as libFTD2XX.so. */
#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <asm/termbits.h> /* struct termios2: any speed with BOTHER */

enum { FT_OK = 0, FT_INVALID_HANDLE = 1, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4, FT_INVALID_PARAMETER = 6 };

/* The handle is the file descriptor + 1, so it is never 0. */
static int fd_of(unsigned int handle)
{
    return handle ? (int)handle - 1 : -1;
}

int FT_Open(unsigned int port, unsigned int *handle)
{
    const char *path = getenv("FTD2XX_PORT");
    struct termios2 t;
    int fd;

    if (port != 0 || !path || (fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK)) < 0)
        return FT_DEVICE_NOT_FOUND;
    if (ioctl(fd, TCGETS2, &t) < 0) {
        close(fd);
        return FT_DEVICE_NOT_FOUND;
    }
    /* raw: no echo, no line editing, no character translation, no flow control */
    t.c_iflag &= ~(IGNBRK | BRKINT | PARMRK | ISTRIP | INLCR | IGNCR | ICRNL | IXON | IXOFF);
    t.c_oflag &= ~OPOST;
    t.c_lflag &= ~(ECHO | ECHONL | ICANON | ISIG | IEXTEN);
    t.c_cflag |= CREAD | CLOCAL;
    t.c_cflag &= ~CRTSCTS;
    t.c_cc[VMIN] = 0;
    t.c_cc[VTIME] = 0;
    ioctl(fd, TCSETS2, &t);
    *handle = (unsigned int)fd + 1;
    return FT_OK;
}

int FT_Close(unsigned int handle)
{
    return close(fd_of(handle)) == 0 ? FT_OK : FT_INVALID_HANDLE;
}

int FT_SetBaudRate(unsigned int handle, unsigned int baud)
{
    struct termios2 t;

    if (ioctl(fd_of(handle), TCGETS2, &t) < 0)
        return FT_INVALID_HANDLE;
    t.c_cflag &= ~(CBAUD | CIBAUD); /* no separate input speed: it follows the output speed */
    t.c_cflag |= BOTHER;
    t.c_ispeed = t.c_ospeed = baud;
    return ioctl(fd_of(handle), TCSETS2, &t) == 0 ? FT_OK : FT_IO_ERROR;
}

int FT_SetDataCharacteristics(unsigned int handle, unsigned char bits, unsigned char stop, unsigned char parity)
{
    static const tcflag_t size[] = { CS5, CS6, CS7, CS8 };
    static const tcflag_t par[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR };
    struct termios2 t;

    if (bits < 5 || bits > 8 || stop > 2 || parity > 4)
        return FT_INVALID_PARAMETER;
    if (ioctl(fd_of(handle), TCGETS2, &t) < 0)
        return FT_INVALID_HANDLE;
    t.c_cflag &= ~(CSIZE | CSTOPB | PARENB | PARODD | CMSPAR);
    t.c_cflag |= size[bits - 5] | (stop ? CSTOPB : 0) | par[parity];
    return ioctl(fd_of(handle), TCSETS2, &t) == 0 ? FT_OK : FT_IO_ERROR;
}

int FT_Write(unsigned int handle, unsigned char *buf, unsigned int n, unsigned int *written)
{
    unsigned int done = 0;
    ssize_t r;

    while (done < n) {
        r = write(fd_of(handle), buf + done, n - done);
        if (r < 0 && errno == EAGAIN) {
            usleep(1000);
            continue;
        }
        if (r < 0)
            break;
        done += (unsigned int)r;
    }
    *written = done;
    return done == n ? FT_OK : FT_IO_ERROR;
}

/* Reads what is there now, at most n bytes, without waiting. */
int FT_Read(unsigned int handle, unsigned char *buf, unsigned int n, unsigned int *got)
{
    ssize_t r = read(fd_of(handle), buf, n);

    *got = r > 0 ? (unsigned int)r : 0;
    return r >= 0 || errno == EAGAIN ? FT_OK : FT_IO_ERROR;
}

int FT_GetStatus(unsigned int handle, unsigned int *rx, unsigned int *tx, unsigned int *event)
{
    int n = 0;

    if (ioctl(fd_of(handle), FIONREAD, &n) < 0)
        return FT_INVALID_HANDLE;
    *rx = (unsigned int)n;
    *tx = 0;
    *event = 0;
    return FT_OK;
}
