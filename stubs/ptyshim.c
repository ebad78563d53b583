/* Stand-in helper for the serial stand-ins (GS-232 rotor, FT-991A rig) on a pseudo-terminal.
 * Mono's SerialPort sets DTR/RTS with the TIOCM* ioctls, which a pty rejects with ENOTTY, so
 * opening /dev/pts/N fails. This wrapper lets those calls succeed (with no modem bits) and
 * passes every other ioctl through. Build and use:
 *   gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl
 *   LD_PRELOAD=$PWD/stubs/ptyshim.so mono SatTrack.exe ...
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
