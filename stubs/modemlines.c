/*
 * Stand-in for the modem lines of the device's serial port. A pseudo-terminal has no DTR, RTS
 * or other modem lines, and refuses the ioctls that Mono's SerialPort.Open uses to set them
 * ("Inappropriate ioctl for device"). Loaded with LD_PRELOAD, this library lets TIOCMBIS,
 * TIOCMBIC, TIOCMGET and TIOCMSET succeed where the real call fails with ENOTTY; every other
 * call, and every call on a real port, goes to the real ioctl unchanged.
 * Built by run.sh: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
