/* Stand-in for what Windows' USB virtual COM port driver (usbser.sys) gives a port, built as
 * libusbser.so and preloaded into mono (LD_PRELOAD) wherever LocalPult runs off Windows. A
 * pseudo-terminal stands in for the port, but has neither modem-control lines nor parity: here
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC on a pty keep the lines instead of failing, and
 * tcsetattr on a pty drops PARENB/PARODD before the call. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FD 1024
static int modem_lines[MAX_FD];

static int is_pty(int fd)
{
    char link[64], target[64];
    ssize_t n;
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    n = readlink(link, target, sizeof target - 1);
    if (n < 0)
        return 0;
    target[n] = 0;
    return strncmp(target, "/dev/pts/", 9) == 0 || strcmp(target, "/dev/ptmx") == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int *lines;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (fd >= 0 && fd < MAX_FD && arg
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pty(fd))
    {
        lines = (int *)arg;
        if (request == TIOCMGET)
            *lines = modem_lines[fd];
        else if (request == TIOCMSET)
            modem_lines[fd] = *lines;
        else if (request == TIOCMBIS)
            modem_lines[fd] |= *lines;
        else
            modem_lines[fd] &= ~*lines;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios copy;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    if (termios_p && is_pty(fd))
    {
        copy = *termios_p;
        copy.c_cflag &= ~(PARENB | PARODD);
        return real_tcsetattr(fd, optional_actions, &copy);
    }
    return real_tcsetattr(fd, optional_actions, termios_p);
}
