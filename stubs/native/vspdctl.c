// Stand-in for Eltima's Virtual Serial Port Driver control library (vspdctl.dll): each virtual
// null-modem pair is a socat process joining two pseudo-terminals, reachable as COMn symbolic
// links in the working directory (where Mono's SerialPort("COMn") opens them). Win32 error codes
// are left in errno, which Mono's Marshal.GetLastWin32Error() reads on Linux.

#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183

#define QUERY_ALL 1
#define MAX_PAIRS 64
#define MAX_NAME 32
#define LINK_WAIT_MS 5000

typedef struct
{
    bool used;
    char names[2][MAX_NAME + 1];
    int dirFd;          // directory holding the links (the working directory at creation)
    pid_t watcher;      // child that runs socat and stops it when keepAliveFd closes
    int keepAliveFd;    // write end of the pipe the watcher waits on
} Pair;

static Pair _pairs[MAX_PAIRS];
static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;
static pid_t _ownerPid;

static void sleep_ms(int ms)
{
    struct timespec ts = { ms / 1000, (long)(ms % 1000) * 1000000L };
    nanosleep(&ts, NULL);
}

static bool valid_name(const char *name)
{
    size_t len = name == NULL ? 0 : strlen(name);
    if (len == 0 || len > MAX_NAME)
        return false;
    for (size_t i = 0; i < len; i++)
    {
        char c = name[i];
        if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
            return false;
    }
    return true;
}

static bool find_socat(char *path, size_t size)
{
    const char *env = getenv("PATH");
    const char *dirs = env != NULL && *env != '\0' ? env : "/usr/local/bin:/usr/bin:/bin";
    while (*dirs != '\0')
    {
        size_t len = strcspn(dirs, ":");
        if (len > 0 && (size_t)snprintf(path, size, "%.*s/socat", (int)len, dirs) < size && access(path, X_OK) == 0)
            return true;
        dirs += len;
        if (*dirs == ':')
            dirs++;
    }
    return false;
}

static Pair *find_pair(const char *name)
{
    for (int i = 0; i < MAX_PAIRS; i++)
    {
        if (_pairs[i].used && (strcmp(_pairs[i].names[0], name) == 0 || strcmp(_pairs[i].names[1], name) == 0))
            return &_pairs[i];
    }
    return NULL;
}

// A link left by a socat that was killed points nowhere and may be replaced; anything else that
// already has the name belongs to someone else.
static bool name_free(int dirFd, const char *name)
{
    struct stat st;
    if (fstatat(dirFd, name, &st, AT_SYMLINK_NOFOLLOW) != 0)
        return true;
    if (S_ISLNK(st.st_mode) && fstatat(dirFd, name, &st, 0) != 0)
        return unlinkat(dirFd, name, 0) == 0;
    return false;
}

static bool link_ready(int dirFd, const char *name)
{
    struct stat st;
    return fstatat(dirFd, name, &st, 0) == 0 && S_ISCHR(st.st_mode);
}

// Runs in the forked watcher, so only async-signal-safe calls: it starts socat, then waits until
// the parent closes the pipe (DeletePair, or the parent process ends in any way) and stops socat,
// which removes its links. It leaves early when socat ends on its own.
static void run_watcher(int keepAliveRead, int dirFd, const char *socat, char *const argv[])
{
    struct sigaction dfl;
    memset(&dfl, 0, sizeof(dfl));
    dfl.sa_handler = SIG_DFL;
    for (int sig = 1; sig < NSIG; sig++)
        sigaction(sig, &dfl, NULL);
    sigset_t none;
    sigemptyset(&none);
    sigprocmask(SIG_SETMASK, &none, NULL);

    // Keeps only the pipe (as fd 3) and stderr, so that socat holds none of the parent's files
    // or pipes open.
    if (fchdir(dirFd) != 0 || dup2(keepAliveRead, 3) != 3)
        _exit(1);
    int devNull = open("/dev/null", O_RDWR);
    if (devNull >= 0)
    {
        dup2(devNull, 0);
        dup2(devNull, 1);
    }
    close_range(4, ~0U, 0);

    pid_t child = fork();
    if (child < 0)
        _exit(1);
    if (child == 0)
    {
        close(3);
        execv(socat, argv);
        _exit(127);
    }

    int status;
    for (;;)
    {
        struct pollfd pfd = { 3, POLLIN, 0 };
        char c;
        if (poll(&pfd, 1, 200) > 0 && read(3, &c, 1) <= 0)
            break;
        if (waitpid(child, &status, WNOHANG) == child)
            _exit(1);
    }
    kill(child, SIGTERM);
    for (int i = 0; i < 100; i++)
    {
        if (waitpid(child, &status, WNOHANG) == child)
            _exit(0);
        poll(NULL, 0, 20);
    }
    kill(child, SIGKILL);
    waitpid(child, &status, 0);
    _exit(0);
}

// Stops the pair's socat, waits (bounded) for the watcher and removes links that are left.
static void stop_pair(Pair *pair)
{
    close(pair->keepAliveFd);
    for (int i = 0; i < 300; i++)
    {
        pid_t r = waitpid(pair->watcher, NULL, WNOHANG);
        if (r == pair->watcher || (r < 0 && errno == ECHILD))
            break;
        sleep_ms(10);
    }
    for (int i = 0; i < 2; i++)
    {
        struct stat st;
        if (fstatat(pair->dirFd, pair->names[i], &st, AT_SYMLINK_NOFOLLOW) == 0 && S_ISLNK(st.st_mode))
            unlinkat(pair->dirFd, pair->names[i], 0);
    }
    close(pair->dirFd);
    memset(pair, 0, sizeof(*pair));
}

EXPORT bool CreatePair(const char *port1, const char *port2)
{
    if (!valid_name(port1) || !valid_name(port2) || strcmp(port1, port2) == 0)
    {
        errno = ERROR_INVALID_PARAMETER;
        return false;
    }
    char socat[PATH_MAX];
    if (!find_socat(socat, sizeof(socat)))
    {
        errno = ERROR_FILE_NOT_FOUND;
        return false;
    }

    pthread_mutex_lock(&_lock);
    int error = 0;
    Pair *pair = NULL;
    int dirFd = -1;
    int pipeFds[2] = { -1, -1 };

    if (find_pair(port1) != NULL || find_pair(port2) != NULL)
        error = ERROR_ALREADY_EXISTS;
    for (int i = 0; error == 0 && pair == NULL && i < MAX_PAIRS; i++)
    {
        if (!_pairs[i].used)
            pair = &_pairs[i];
    }
    if (error == 0 && pair == NULL)
        error = ERROR_NOT_ENOUGH_MEMORY;
    if (error == 0 && (dirFd = open(".", O_RDONLY | O_DIRECTORY | O_CLOEXEC)) < 0)
        error = ERROR_FILE_NOT_FOUND;
    if (error == 0 && (!name_free(dirFd, port1) || !name_free(dirFd, port2)))
        error = ERROR_ALREADY_EXISTS;
    if (error == 0 && pipe2(pipeFds, O_CLOEXEC) != 0)
        error = ERROR_NOT_ENOUGH_MEMORY;

    pid_t watcher = -1;
    if (error == 0)
    {
        // raw and echo=0 on both ends so that every byte passes unchanged.
        char address1[MAX_NAME + 40], address2[MAX_NAME + 40];
        snprintf(address1, sizeof(address1), "pty,raw,echo=0,link=%s", port1);
        snprintf(address2, sizeof(address2), "pty,raw,echo=0,link=%s", port2);
        char *argv[] = { "socat", address1, address2, NULL };
        watcher = fork();
        if (watcher == 0)
            run_watcher(pipeFds[0], dirFd, socat, argv);
        if (watcher < 0)
            error = ERROR_NOT_ENOUGH_MEMORY;
    }

    if (error == 0)
    {
        close(pipeFds[0]);
        pipeFds[0] = -1;
        pair->used = true;
        strcpy(pair->names[0], port1);
        strcpy(pair->names[1], port2);
        pair->dirFd = dirFd;
        pair->watcher = watcher;
        pair->keepAliveFd = pipeFds[1];
        _ownerPid = getpid();

        int waited = 0;
        while (!(link_ready(dirFd, port1) && link_ready(dirFd, port2)))
        {
            if (waited >= LINK_WAIT_MS || waitpid(watcher, NULL, WNOHANG) == watcher)
            {
                error = ERROR_FILE_NOT_FOUND;
                stop_pair(pair);
                break;
            }
            sleep_ms(10);
            waited += 10;
        }
    }
    else
    {
        if (dirFd >= 0)
            close(dirFd);
        if (pipeFds[0] >= 0)
            close(pipeFds[0]);
        if (pipeFds[1] >= 0)
            close(pipeFds[1]);
    }
    pthread_mutex_unlock(&_lock);

    errno = error;
    return error == 0;
}

EXPORT bool DeletePair(const char *port)
{
    pthread_mutex_lock(&_lock);
    Pair *pair = port == NULL ? NULL : find_pair(port);
    if (pair != NULL)
        stop_pair(pair);
    pthread_mutex_unlock(&_lock);

    errno = pair != NULL ? 0 : ERROR_FILE_NOT_FOUND;
    return pair != NULL;
}

// Deletes every pair this process made.
EXPORT bool DeleteAll(void)
{
    pthread_mutex_lock(&_lock);
    for (int i = 0; i < MAX_PAIRS; i++)
    {
        if (_pairs[i].used)
            stop_pair(&_pairs[i]);
    }
    pthread_mutex_unlock(&_lock);
    errno = 0;
    return true;
}

// A pseudo-terminal has no baud rate to enforce, so this only checks that the port exists.
EXPORT bool SetStrictBaudrate(const char *port, int strict)
{
    (void)strict;
    pthread_mutex_lock(&_lock);
    bool found = port != NULL && find_pair(port) != NULL;
    pthread_mutex_unlock(&_lock);
    errno = found ? 0 : ERROR_FILE_NOT_FOUND;
    return found;
}

// Type 1 (query all) answers a chain of records, one per port of this process's pairs: a record
// starts with NextOffset (bytes to the next record) and NameOffset (from the record start) and
// holds the name as a NUL-terminated byte string (Mono's PtrToStringAuto reads UTF-8 on Linux);
// a last record with NextOffset 0 ends the chain. Any other query type (the per-port record) is
// not supported. Fails with ERROR_FILE_NOT_FOUND when socat, the "driver", is not installed.
EXPORT bool QueryBus(const void *inBuffer, uint32_t inSize, void *outBuffer, uint32_t outSize)
{
    char socat[PATH_MAX];
    if (!find_socat(socat, sizeof(socat)))
    {
        errno = ERROR_FILE_NOT_FOUND;
        return false;
    }
    if (inBuffer == NULL || inSize < 8 || (outBuffer == NULL && outSize > 0))
    {
        errno = ERROR_INVALID_PARAMETER;
        return false;
    }
    uint32_t type;
    memcpy(&type, (const char *)inBuffer + 4, sizeof(type));
    if (type != QUERY_ALL)
    {
        errno = ERROR_NOT_SUPPORTED;
        return false;
    }

    pthread_mutex_lock(&_lock);
    uint32_t needed = 4;
    for (int i = 0; i < MAX_PAIRS; i++)
    {
        for (int j = 0; _pairs[i].used && j < 2; j++)
            needed += (8 + strlen(_pairs[i].names[j]) + 1 + 3) & ~3u;
    }
    bool fits = needed <= outSize;
    if (fits)
    {
        char *out = outBuffer;
        uint32_t at = 0;
        memset(out, 0, needed);
        for (int i = 0; i < MAX_PAIRS; i++)
        {
            for (int j = 0; _pairs[i].used && j < 2; j++)
            {
                const char *name = _pairs[i].names[j];
                uint32_t size = (8 + strlen(name) + 1 + 3) & ~3u;
                uint32_t nameOffset = 8;
                memcpy(out + at, &size, 4);
                memcpy(out + at + 4, &nameOffset, 4);
                strcpy(out + at + 8, name);
                at += size;
            }
        }
    }
    pthread_mutex_unlock(&_lock);

    errno = fits ? 0 : ERROR_INSUFFICIENT_BUFFER;
    return fits;
}

// Stops the pairs when the process exits normally; if it dies, each watcher sees its pipe close
// and stops its socat all the same.
__attribute__((destructor)) static void stop_all_at_exit(void)
{
    if (_ownerPid == getpid())
        DeleteAll();
}
