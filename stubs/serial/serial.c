/*
 * Stand-in for a serial port's control lines (DTR, RTS, ...). Loaded with LD_PRELOAD, it answers
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC on a pseudo-terminal, where the kernel answers ENOTTY,
 * so that Mono's SerialPort opens a pseudo-terminal made by socat. The lines are kept per file
 * descriptor; every other request goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

#define MAX_FD 1024

static int _Lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FD)
        return result;

    switch (request) {
    case TIOCMGET:
        *(int *)arg = _Lines[fd];
        break;
    case TIOCMSET:
        _Lines[fd] = *(int *)arg;
        break;
    case TIOCMBIS:
        _Lines[fd] |= *(int *)arg;
        break;
    case TIOCMBIC:
        _Lines[fd] &= ~*(int *)arg;
        break;
    default:
        return result;
    }
    errno = 0;
    return 0;
}
