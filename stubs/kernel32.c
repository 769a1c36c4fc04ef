/*
 * Stand-in for kernel32.dll on Linux: only the calls ElviZa and its helper stand-ins make.
 * Named objects are files in one folder, $KERNEL32_OBJECTS_DIR (default /tmp/kernel32-objects),
 * so every process that is given the same folder shares them:
 *   event-NAME  one byte, '1' signalled or '0' not (all events are manual-reset)
 *   mutex-NAME  created, never owned (the service never waits on it)
 *   map-NAME    the page-file mapping's bytes, mapped shared below 2^31
 *   pipe-NAME   a Unix socket that a stand-in program listens on (\\.\pipe\NAME)
 * Handles are small numbers that index a table in this process, shared by its threads.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_BROKEN_PIPE 109
#define ERROR_ALREADY_EXISTS 183
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF
#define MAX_HANDLES 256
#define MAX_VIEWS 16

static __thread unsigned int last_error;
static int handle_fds[MAX_HANDLES]; /* fd + 1 of handle i; 0 is a free slot */
static size_t handle_sizes[MAX_HANDLES];
static struct { void *address; size_t size; } views[MAX_VIEWS];
static pthread_mutex_t tables = PTHREAD_MUTEX_INITIALIZER;

unsigned int GetLastError(void) { return last_error; }
void SetLastError(unsigned int code) { last_error = code; }
unsigned int GetCurrentProcessId(void) { return (unsigned int)getpid(); }

static const char *objects_dir(void)
{
    const char *dir = getenv("KERNEL32_OBJECTS_DIR");
    return (dir && *dir) ? dir : "/tmp/kernel32-objects";
}

/* DIR/KIND-NAME, with the backslashes of "Global\..." turned into underscores. */
static void object_path(char *path, size_t size, const char *kind, const char *name)
{
    mkdir(objects_dir(), 0777);
    int n = snprintf(path, size, "%s/%s-", objects_dir(), kind);
    for (const char *c = name; *c && n < (int)size - 1; c++)
        path[n++] = (*c == '\\' || *c == '/') ? '_' : *c;
    path[n] = 0;
}

static int new_handle(int fd, size_t size)
{
    pthread_mutex_lock(&tables);
    for (int h = 4; h < MAX_HANDLES; h++)
        if (handle_fds[h] == 0) {
            handle_fds[h] = fd + 1;
            handle_sizes[h] = size;
            pthread_mutex_unlock(&tables);
            return h;
        }
    pthread_mutex_unlock(&tables);
    close(fd);
    last_error = ERROR_INVALID_HANDLE;
    return 0;
}

static int handle_fd(intptr_t h)
{
    if (h <= 0 || h >= MAX_HANDLES || handle_fds[h] == 0) {
        last_error = ERROR_INVALID_HANDLE;
        return -1;
    }
    return handle_fds[h] - 1;
}

/* Opens KIND-NAME, creating it with init (size bytes) when nobody has. A new object is filled
 * under another name and then linked into place, so no process sees it half made. */
static int open_or_create(const char *kind, const char *name, const char *init, size_t size)
{
    static int created;
    char path[PATH_MAX], temporary[PATH_MAX + 32];
    object_path(path, sizeof path, kind, name);
    snprintf(temporary, sizeof temporary, "%s.%d.%d", path, (int)getpid(), __sync_fetch_and_add(&created, 1));
    int fd = open(temporary, O_RDWR | O_CREAT | O_EXCL, 0666);
    if (fd < 0)
        return 0;
    int filled = size == 0 || (init ? write(fd, init, size) == (ssize_t)size : ftruncate(fd, size) == 0);
    int linked = filled && link(temporary, path) == 0;
    unlink(temporary);
    if (linked) {
        last_error = 0;
    } else {
        close(fd);
        fd = filled ? open(path, O_RDWR) : -1;
        if (fd < 0)
            return 0;
        last_error = ERROR_ALREADY_EXISTS;
    }
    return new_handle(fd, size);
}

int CreateEvent(void *attributes, int manual_reset, int initial_state, const char *name)
{
    return open_or_create("event", name, initial_state ? "1" : "0", 1);
}

int OpenEvent(unsigned int access, int inherit, const char *name)
{
    char path[PATH_MAX];
    object_path(path, sizeof path, "event", name);
    int fd = open(path, O_RDWR);
    if (fd < 0) {
        last_error = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    return new_handle(fd, 1);
}

static int set_state(int h, char state)
{
    int fd = handle_fd(h);
    return fd >= 0 && pwrite(fd, &state, 1, 0) == 1;
}

int SetEvent(int h) { return set_state(h, '1'); }
int ResetEvent(int h) { return set_state(h, '0'); }

unsigned int WaitForSingleObject(int h, unsigned int milliseconds)
{
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        int fd = handle_fd(h);
        char state = 0;
        if (fd < 0 || pread(fd, &state, 1, 0) != 1)
            return WAIT_FAILED;
        if (state == '1')
            return 0;
        clock_gettime(CLOCK_MONOTONIC, &now);
        long long elapsed = (now.tv_sec - start.tv_sec) * 1000LL + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (milliseconds != INFINITE && elapsed >= milliseconds)
            return WAIT_TIMEOUT;
        usleep(10000);
    }
}

int CreateMutex(void *attributes, int initial_owner, const char *name)
{
    return open_or_create("mutex", name, NULL, 0);
}

int CreateFileMapping(intptr_t file, void *attributes, int protect, int size_high, int size_low, const char *name)
{
    return open_or_create("map", name, NULL, (size_t)(unsigned int)size_low);
}

int MapViewOfFile(int h, int access, int offset_high, int offset_low, int bytes)
{
    int fd = handle_fd(h);
    if (fd < 0)
        return 0;
    size_t size = bytes ? (size_t)bytes : handle_sizes[h];
#ifdef MAP_32BIT
    void *address = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED | MAP_32BIT, fd, offset_low);
#else
    /* No MAP_32BIT (Arm): try hint addresses below 2^31, 1 MiB apart, until one is free. */
    void *address = MAP_FAILED;
    for (uintptr_t hint = 0x100000; address == MAP_FAILED && hint + size <= 0x80000000u; hint += 0x100000) {
        address = mmap((void *)hint, size, PROT_READ | PROT_WRITE, MAP_SHARED | MAP_FIXED_NOREPLACE, fd, offset_low);
        if (address != MAP_FAILED && address != (void *)hint) { /* a kernel without NOREPLACE took it as a hint */
            munmap(address, size);
            address = MAP_FAILED;
        }
    }
#endif
    if (address == MAP_FAILED)
        return 0;
    pthread_mutex_lock(&tables);
    for (int v = 0; v < MAX_VIEWS; v++)
        if (views[v].address == NULL) {
            views[v].address = address;
            views[v].size = size;
            pthread_mutex_unlock(&tables);
            return (int)(intptr_t)address;
        }
    pthread_mutex_unlock(&tables);
    munmap(address, size);
    return 0;
}

int UnmapViewOfFile(int address)
{
    int unmapped = 0;
    pthread_mutex_lock(&tables);
    for (int v = 0; v < MAX_VIEWS && !unmapped; v++)
        if (views[v].address != NULL && (int)(intptr_t)views[v].address == address) {
            munmap(views[v].address, views[v].size);
            views[v].address = NULL;
            unmapped = 1;
        }
    pthread_mutex_unlock(&tables);
    return unmapped;
}

/* Only \\.\pipe\NAME: connects to the Unix socket DIR/pipe-NAME. */
int CreateFile(const char *name, unsigned int access, unsigned int share, void *attributes,
               unsigned int creation, unsigned int flags, int template_file)
{
    const char *prefix = "\\\\.\\pipe\\";
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    if (strncmp(name, prefix, strlen(prefix)) != 0) {
        last_error = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    object_path(address.sun_path, sizeof address.sun_path, "pipe", name + strlen(prefix));
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof address) < 0) {
        if (fd >= 0)
            close(fd);
        last_error = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    int h = new_handle(fd, 0);
    return h ? h : -1;
}

static void put_count(unsigned char *count, size_t n)
{
    if (count)
        memcpy(count, &(unsigned int){ (unsigned int)n }, sizeof(unsigned int));
}

int WriteFile(intptr_t h, const unsigned char *buffer, unsigned int size, unsigned char *written, int overlapped)
{
    int fd = handle_fd(h);
    size_t done = 0;
    while (fd >= 0 && done < size) {
        ssize_t n = send(fd, buffer + done, size - done, MSG_NOSIGNAL);
        if (n <= 0) {
            last_error = ERROR_BROKEN_PIPE;
            break;
        }
        done += (size_t)n;
    }
    put_count(written, done);
    return fd >= 0 && done == size;
}

/* Reads the whole size asked for; fails only when nothing came before the other end closed. */
int ReadFile(intptr_t h, unsigned char *buffer, unsigned int size, unsigned char *read_count, int overlapped)
{
    int fd = handle_fd(h);
    size_t done = 0;
    while (fd >= 0 && done < size) {
        ssize_t n = recv(fd, buffer + done, size - done, 0);
        if (n <= 0)
            break;
        done += (size_t)n;
    }
    put_count(read_count, done);
    if (fd < 0 || (done == 0 && size > 0)) {
        if (fd >= 0)
            last_error = ERROR_BROKEN_PIPE;
        return 0;
    }
    return 1;
}

int CloseHandle(int h)
{
    pthread_mutex_lock(&tables);
    int fd = handle_fd(h);
    if (fd >= 0) {
        close(fd);
        handle_fds[h] = 0;
    }
    pthread_mutex_unlock(&tables);
    return fd >= 0;
}

/* 64-bit Windows answers with its SysWOW64 folder, 32-bit Windows with 0: here, a folder named
 * SysWOW64 in the working directory decides which. */
unsigned int GetSystemWow64Directory(char *buffer, unsigned int size)
{
    char path[PATH_MAX];
    struct stat info;
    if (size > 0)
        buffer[0] = 0;
    if (stat("SysWOW64", &info) != 0 || !S_ISDIR(info.st_mode) || !realpath("SysWOW64", path))
        return 0;
    size_t length = strlen(path);
    if (length >= size)
        return (unsigned int)length + 1;
    memcpy(buffer, path, length + 1);
    return (unsigned int)length;
}
