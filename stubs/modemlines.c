/*
 * Stand-in for the modem lines of a real serial port. Preloaded (LD_PRELOAD) under Mono, it
 * passes every ioctl on to the C library and answers the modem-line requests that a
 * pseudo-terminal refuses with ENOTTY as a port with all lines low would: TIOCMGET reads 0,
 * TIOCMSET, TIOCMBIS and TIOCMBIC succeed.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *) = 0;
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if( !real_ioctl ) {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }
    ret = real_ioctl(fd, request, arg);
    if( ret == -1 && errno == ENOTTY ) {
        switch( request ) {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
            return 0;
        }
    }
    return ret;
}
