/*
 * Stand-in for Melnoro.BToE.Connector.dll, the native module that links the connector to the desk phone's
 * BToE service, which does not run here. It carries messages as text lines over TCP to a service on
 * 127.0.0.1, port BTOE_SERVICE_PORT (47021 when unset): a line is the message's fields, joined by TABs. Each
 * line the service sends, its fields separated by TABs or else by spaces, is handed to the callback the
 * connector gave.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define DEFAULT_PORT 47021
#define MAX_FIELDS 64

typedef void (*ipc_callback)(char **fields, int length, void *user_data);

static pthread_mutex_t link_lock = PTHREAD_MUTEX_INITIALIZER;
static int link_fd = -1;
static ipc_callback receiver;
static void *receiver_data;

static void deliver(char *line)
{
    const char *separators = strchr(line, '\t') ? "\t\r" : " \r";
    char *fields[MAX_FIELDS], *save;
    int n = 0;

    for (char *f = strtok_r(line, separators, &save); f && n < MAX_FIELDS; f = strtok_r(NULL, separators, &save))
        fields[n++] = f;
    if (n > 0 && receiver)
        receiver(fields, n, receiver_data);
}

static void *read_lines(void *arg)
{
    int fd = (int)(long)arg;
    char buf[8192];
    size_t used = 0;
    ssize_t got;

    while ((got = recv(fd, buf + used, sizeof buf - 1 - used, 0)) > 0) {
        char *start = buf, *end;
        used += got;
        buf[used] = '\0';
        while ((end = strchr(start, '\n'))) {
            *end = '\0';
            deliver(start);
            start = end + 1;
        }
        used -= start - buf;
        memmove(buf, start, used);
        if (used == sizeof buf - 1)
            used = 0; /* a line longer than the buffer is dropped */
    }

    pthread_mutex_lock(&link_lock);
    if (link_fd == fd)
        link_fd = -1;
    pthread_mutex_unlock(&link_lock);
    close(fd);
    return NULL;
}

/* Connects when not connected; called with link_lock held. */
static int link_up(void)
{
    const char *port = getenv("BTOE_SERVICE_PORT");
    struct sockaddr_in addr = { .sin_family = AF_INET };
    pthread_t reader;
    int fd;

    if (link_fd >= 0)
        return 0;
    addr.sin_port = htons(port && *port ? atoi(port) : DEFAULT_PORT);
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    if (connect(fd, (struct sockaddr *)&addr, sizeof addr) < 0
        || pthread_create(&reader, NULL, read_lines, (void *)(long)fd) != 0) {
        close(fd);
        return -1;
    }
    pthread_detach(reader);
    link_fd = fd;
    return 0;
}

/* Keeps the callback when one is given, then sends the length fields as one line. */
int IPCCall(char **fields, int length, ipc_callback callback, void *user_data)
{
    int result;

    pthread_mutex_lock(&link_lock);
    if (callback) {
        receiver = callback;
        receiver_data = user_data;
    }
    result = link_up();
    if (result == 0 && length > 0) {
        size_t size = 0, sent = 0;
        char *line, *p;

        for (int i = 0; i < length; i++)
            size += strlen(fields[i]) + 1;
        line = p = malloc(size);
        for (int i = 0; i < length; i++) {
            size_t n = strlen(fields[i]);
            memcpy(p, fields[i], n);
            p += n;
            *p++ = i + 1 < length ? '\t' : '\n';
        }
        while (sent < size && result == 0) {
            ssize_t n = send(link_fd, line + sent, size - sent, MSG_NOSIGNAL);
            if (n <= 0)
                result = -1;
            else
                sent += n;
        }
        free(line);
    }
    pthread_mutex_unlock(&link_lock);
    return result;
}
