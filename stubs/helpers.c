/*
 * Stand-ins for the programs the service starts from its install directory, one source built
 * four times: AgilentNkoServer.exe (-DNKO_SERVER), bin\iproc488.exe and bin\iproc82357.exe (the
 * routers), bin\siclland.exe (-DLAN_SERVER). They use the kernel32 stand-in for the named objects.
 *  - NKO server: creates and signals its running event and serves its pipe: a 4-byte length, then
 *    the message; each non-empty message gets a reply of the same shape, "HANDLE,ok". It exits
 *    when the service's stopping event is set or the service's process (argv[1]) is gone.
 *  - routers: wait for the stopping event.
 *  - LAN server: waits for its kill event or the stopping event.
 */
#include "kernel32.c"
#include <poll.h>
#include <signal.h>

#define STOPPING_EVENT "Global\\__ElviZaIsStopping"
#define NKO_RUNNING_EVENT "Global\\__AgilentNkoServerRunningEvent"
#define NKO_PIPE "AgilentIOLibrariesNkoPipe_20070208"
#define LAN_KILL_EVENT "Global\\__Agilent_IOLibs_LanServer_20070223_kill"

static int signalled(int event) { return WaitForSingleObject(event, 0) == 0; }

#ifdef NKO_SERVER
static int read_all(int fd, void *buffer, size_t size)
{
    size_t done = 0;
    while (done < size) {
        ssize_t n = recv(fd, (char *)buffer + done, size - done, 0);
        if (n <= 0)
            return 0;
        done += (size_t)n;
    }
    return 1;
}

static void serve(int fd, int *next_handle)
{
    unsigned int length;
    char message[65536], reply[64];
    if (read_all(fd, &length, sizeof length) && length > 0 && length <= sizeof message
        && read_all(fd, message, length)) {
        unsigned int reply_length = (unsigned int)snprintf(reply, sizeof reply, "%d,ok", (*next_handle)++);
        send(fd, &reply_length, sizeof reply_length, MSG_NOSIGNAL);
        send(fd, reply, reply_length, MSG_NOSIGNAL);
    }
    close(fd);
}
#endif

int main(int argc, char **argv)
{
    int stopping = CreateEvent(NULL, 1, 0, STOPPING_EVENT);
#if defined(NKO_SERVER)
    pid_t service = argc > 1 ? (pid_t)atoi(argv[1]) : 0;
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    object_path(address.sun_path, sizeof address.sun_path, "pipe", NKO_PIPE);
    unlink(address.sun_path);
    int listener = socket(AF_UNIX, SOCK_STREAM, 0);
    if (listener < 0 || bind(listener, (struct sockaddr *)&address, sizeof address) < 0 || listen(listener, 16) < 0) {
        perror("AgilentNkoServer stand-in: pipe");
        return 1;
    }
    SetEvent(CreateEvent(NULL, 1, 0, NKO_RUNNING_EVENT));
    int next_handle = 1000;
    while (!signalled(stopping) && (service <= 0 || kill(service, 0) == 0 || errno != ESRCH)) {
        struct pollfd waiting = { .fd = listener, .events = POLLIN };
        if (poll(&waiting, 1, 100) > 0) {
            int connection = accept(listener, NULL, NULL);
            if (connection >= 0)
                serve(connection, &next_handle);
        }
    }
    unlink(address.sun_path);
#elif defined(LAN_SERVER)
    int kill_event = CreateEvent(NULL, 1, 0, LAN_KILL_EVENT);
    while (!signalled(stopping) && !signalled(kill_event))
        usleep(100000);
#else
    while (!signalled(stopping))
        usleep(100000);
#endif
    return 0;
}
