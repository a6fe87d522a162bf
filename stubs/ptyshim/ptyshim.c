/*
 * ptyshim: an LD_PRELOAD library for tests and trials with the projector/AVR stand-in. Mono's
 * SerialPort.Open fails on a pseudo-terminal (socat pty) with "Inappropriate ioctl for device"
 * only because a pty refuses the modem-line ioctls. This makes exactly TIOCMBIS, TIOCMBIC and
 * TIOCMGET succeed on a terminal that refuses them (TIOCMGET reports DSR, CTS and CD) and passes
 * every other call to the real ioctl.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 * Use:   LD_PRELOAD=/path/ptyshim.so mono app.exe
 * Serial device from a TCP stand-in (Mono's SerialPort.GetPortNames lists /dev/ttyUSB*):
 *   socat pty,raw,echo=0,link=/dev/ttyUSB90 tcp:127.0.0.1:PORT
 * Without wait-slave, socat keeps its own slave fd open, so the bridge survives the app closing
 * and reopening the port (with wait-slave it ends on the first close: read EIO). It ends when the
 * TCP side closes; to survive a stand-in restart run it in a loop:
 *   while :; do socat pty,raw,echo=0,link=/dev/ttyUSB90 tcp:127.0.0.1:PORT; sleep 0.5; done
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;
    int saved_errno = errno;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;
        errno = saved_errno;
        return 0;
    }
    return result;
}
