// Stand-in for the modem control lines of a real serial port, loaded with LD_PRELOAD: Linux
// pseudo-terminals refuse TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which Mono's SerialPort sends when
// it opens a port (DTR, RTS) and when it reads CTS/DSR/CD. When such a call fails on a
// pseudo-terminal, this answers it from per-descriptor bits instead: the output lines (DTR, RTS)
// keep what was set, and the input lines (CTS, DSR, CD) read as raised, as on a wired null-modem
// cable. Every other call, and every call on other devices, goes to the real ioctl unchanged.

#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <sys/types.h>
#include <termios.h>

#define MAX_FDS 4096
#define OUTPUT_LINES (TIOCM_DTR | TIOCM_RTS)
#define INPUT_LINES (TIOCM_CTS | TIOCM_DSR | TIOCM_CAR)

typedef int (*IoctlFunction)(int, unsigned long, ...);

// The bits belong to the device the descriptor had when they were set; a descriptor reused for
// another device starts again from DTR and RTS raised.
typedef struct
{
    dev_t device;
    int lines;
} Lines;

static Lines _lines[MAX_FDS];
static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;

static int real_ioctl(int fd, unsigned long request, void *arg)
{
    static IoctlFunction next;
    if (next == NULL)
        next = (IoctlFunction)dlsym(RTLD_NEXT, "ioctl");
    if (next == NULL)
    {
        errno = ENOSYS;
        return -1;
    }
    return next(fd, request, arg);
}

// Unix98 pseudo-terminal masters (major 128-135, or /dev/ptmx itself) and slaves (136-143).
static int pty_device(int fd, dev_t *device)
{
    struct stat st;
    if (fd < 0 || fd >= MAX_FDS || fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    unsigned int major = major(st.st_rdev);
    *device = st.st_rdev;
    return (major >= 128 && major <= 143) || (major == 5 && minor(st.st_rdev) == 2);
}

static int fake_modem_ioctl(int fd, unsigned long request, int *arg, dev_t device)
{
    if (arg == NULL)
    {
        errno = EFAULT;
        return -1;
    }
    pthread_mutex_lock(&_lock);
    Lines *lines = &_lines[fd];
    if (lines->device != device)
    {
        lines->device = device;
        lines->lines = OUTPUT_LINES;
    }
    switch (request)
    {
    case TIOCMGET:
        *arg = lines->lines | INPUT_LINES;
        break;
    case TIOCMSET:
        lines->lines = *arg & OUTPUT_LINES;
        break;
    case TIOCMBIS:
        lines->lines |= *arg & OUTPUT_LINES;
        break;
    case TIOCMBIC:
        lines->lines &= ~(*arg & OUTPUT_LINES);
        break;
    }
    pthread_mutex_unlock(&_lock);
    return 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);

    int result = real_ioctl(fd, request, arg);
    if (result != -1 || (errno != ENOTTY && errno != EINVAL))
        return result;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return result;

    int savedErrno = errno;
    dev_t device;
    if (!pty_device(fd, &device))
    {
        errno = savedErrno;
        return result;
    }
    return fake_modem_ioctl(fd, request, arg, device);
}
