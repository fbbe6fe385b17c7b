/* Part of the serial unit stand-in (stubs/serial): preloaded into the updater by stubs/run, it
   lets Mono's SerialPort use a pseudo-terminal as it would a COM port. The modem-line ioctls,
   which a pseudo-terminal refuses, succeed; and a pseudo-terminal already open in this process
   refuses a second open with EBUSY until it is closed. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_OPEN 64
static int open_fds[MAX_OPEN];
static dev_t open_devices[MAX_OPEN];
static int open_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int claim(int fd, const char *path)
{
    char real[4096];
    struct stat st;
    int i;

    if (fd < 0 || strncmp(path, "/dev/", 5) != 0 || !realpath(path, real)
        || strncmp(real, "/dev/pts/", 9) != 0 || fstat(fd, &st) != 0)
        return fd;
    pthread_mutex_lock(&lock);
    for (i = 0; i < open_count && open_devices[i] != st.st_rdev; i++)
        ;
    if (i < open_count || open_count == MAX_OPEN) {
        pthread_mutex_unlock(&lock);
        ((int (*)(int))dlsym(RTLD_NEXT, "close"))(fd);
        errno = EBUSY;
        return -1;
    }
    open_fds[open_count] = fd;
    open_devices[open_count++] = st.st_rdev;
    pthread_mutex_unlock(&lock);
    return fd;
}

int open(const char *path, int flags, ...)
{
    int (*real_open)(const char *, int, ...) = dlsym(RTLD_NEXT, "open");
    mode_t mode = 0;
    va_list ap;
    if (flags & (O_CREAT | O_TMPFILE)) {
        va_start(ap, flags);
        mode = va_arg(ap, mode_t);
        va_end(ap);
    }
    return claim(real_open(path, flags, mode), path);
}

/* the same call on 64-bit Linux */
int open64(const char *path, int flags, ...) __attribute__((alias("open")));

int close(int fd)
{
    int i;
    pthread_mutex_lock(&lock);
    for (i = 0; i < open_count; i++) {
        if (open_fds[i] == fd) {
            open_count--;
            open_fds[i] = open_fds[open_count];
            open_devices[i] = open_devices[open_count];
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return ((int (*)(int))dlsym(RTLD_NEXT, "close"))(fd);
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list ap;
    void *arg;
    int result;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    result = ((int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl"))(fd, request, arg);
    if (result < 0 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
