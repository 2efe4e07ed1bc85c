/* Shared by the two stand-ins in this folder: a TCP listener on every address whose connections
 * each take the next id and a thread of their own, length-prefixed frames read from them, and a
 * stop that closes them all and waits until no callback can run any more. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define MAX_CONNECTIONS 64
/* A frame longer than this ends the connection rather than the process's memory. */
#define MAX_FRAME (16u << 20)

struct server;
/* Runs on the connection's own thread until the connection is done with; the fd is closed after. */
typedef void (*serve_fn)(struct server *server, uint64_t id, int fd, const char *address);

struct server {
    int listener, running;
    uint64_t next_id;
    serve_fn serve;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t idle;
    struct { uint64_t id; int fd; } open[MAX_CONNECTIONS];
};

struct connection { struct server *server; uint64_t id; int fd; char address[INET6_ADDRSTRLEN]; };

static int read_full(int fd, void *into, size_t count)
{
    for (size_t done = 0; done < count;) {
        ssize_t got = recv(fd, (char *)into + done, count - done, 0);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0) return 0;
        done += (size_t)got;
    }
    return 1;
}

static uint32_t be32(const uint8_t *at)
{
    return (uint32_t)at[0] << 24 | (uint32_t)at[1] << 16 | (uint32_t)at[2] << 8 | at[3];
}

/* Reads [u32 big-endian length][head_size bytes][length bytes] and returns the last part, which
 * the caller frees, or NULL at the end of the stream. */
static uint8_t *read_frame(int fd, uint8_t *head, size_t head_size, uint32_t *length)
{
    uint8_t prefix[4];
    if (!read_full(fd, prefix, 4) || (*length = be32(prefix)) > MAX_FRAME
        || !read_full(fd, head, head_size)) return NULL;
    uint8_t *payload = malloc(*length + 1);
    if (payload && !read_full(fd, payload, *length)) { free(payload); payload = NULL; }
    return payload;
}

static void *run_connection(void *argument)
{
    struct connection connection = *(struct connection *)argument;
    struct server *server = connection.server;
    free(argument);
    server->serve(server, connection.id, connection.fd, connection.address);
    pthread_mutex_lock(&server->lock);
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (server->open[i].fd == connection.fd && server->open[i].id == connection.id) server->open[i].fd = -1;
    /* Closed only once out of the table, so a disconnect never reaches an fd reused since. */
    close(connection.fd);
    server->running--;
    pthread_cond_broadcast(&server->idle);
    pthread_mutex_unlock(&server->lock);
    return NULL;
}

/* Names the sender as the callers parse it: an IPv4 sender on the dual-stack socket as IPv4. */
static void name_address(const struct sockaddr_in6 *from, char *address)
{
    if (from->sin6_family == AF_INET6 && IN6_IS_ADDR_V4MAPPED(&from->sin6_addr))
        inet_ntop(AF_INET, &from->sin6_addr.s6_addr[12], address, INET6_ADDRSTRLEN);
    else if (from->sin6_family == AF_INET6)
        inet_ntop(AF_INET6, &from->sin6_addr, address, INET6_ADDRSTRLEN);
    else
        inet_ntop(AF_INET, &((const struct sockaddr_in *)from)->sin_addr, address, INET6_ADDRSTRLEN);
}

static void *run_listener(void *argument)
{
    struct server *server = argument;
    for (;;) {
        struct sockaddr_in6 from;
        socklen_t size = sizeof from;
        int fd = accept(server->listener, (struct sockaddr *)&from, &size);
        if (fd < 0 && (errno == EINTR || errno == ECONNABORTED)) continue;
        /* Stop shuts the listener down, which is how accept comes to fail here. */
        if (fd < 0) return NULL;
        struct connection *connection = malloc(sizeof *connection);
        int slot = -1, accepted = 0;
        pthread_mutex_lock(&server->lock);
        for (int i = 0; i < MAX_CONNECTIONS && slot < 0; i++) if (server->open[i].fd < 0) slot = i;
        if (connection && slot >= 0) {
            *connection = (struct connection){ server, ++server->next_id, fd, "" };
            name_address(&from, connection->address);
            server->open[slot].id = connection->id;
            server->open[slot].fd = fd;
            server->running++;
            pthread_t thread;
            accepted = pthread_create(&thread, NULL, run_connection, connection) == 0;
            if (accepted) pthread_detach(thread);
            else { server->open[slot].fd = -1; server->running--; }
        }
        pthread_mutex_unlock(&server->lock);
        if (!accepted) { free(connection); close(fd); }
    }
}

/* Listens on the port on every address, IPv6 and IPv4 where it can; 0 once listening, else -1. */
static int server_start(struct server *server, uint16_t port, serve_fn serve)
{
    int no = 0, yes = 1;
    struct sockaddr_in6 any6 = { .sin6_family = AF_INET6, .sin6_port = htons(port), .sin6_addr = IN6ADDR_ANY_INIT };
    struct sockaddr_in any4 = { .sin_family = AF_INET, .sin_port = htons(port), .sin_addr.s_addr = htonl(INADDR_ANY) };
    struct sockaddr *any = (struct sockaddr *)&any6;
    socklen_t size = sizeof any6;
    int fd = socket(AF_INET6, SOCK_STREAM, 0);
    if (fd >= 0) setsockopt(fd, IPPROTO_IPV6, IPV6_V6ONLY, &no, sizeof no);
    else { fd = socket(AF_INET, SOCK_STREAM, 0); any = (struct sockaddr *)&any4; size = sizeof any4; }
    if (fd < 0) return -1;
    /* The port is taken again at once after a stop, though its last connections linger. */
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &yes, sizeof yes);
    if (bind(fd, any, size) < 0 || listen(fd, 16) < 0) { close(fd); return -1; }
    *server = (struct server){ .listener = fd, .serve = serve };
    for (int i = 0; i < MAX_CONNECTIONS; i++) server->open[i].fd = -1;
    pthread_mutex_init(&server->lock, NULL);
    pthread_cond_init(&server->idle, NULL);
    if (pthread_create(&server->thread, NULL, run_listener, server) == 0) return 0;
    close(fd);
    return -1;
}

/* Stops accepting, ends every connection and returns once their threads have finished. */
static void server_stop(struct server *server)
{
    shutdown(server->listener, SHUT_RDWR);
    pthread_join(server->thread, NULL);
    close(server->listener);
    pthread_mutex_lock(&server->lock);
    for (int i = 0; i < MAX_CONNECTIONS; i++) if (server->open[i].fd >= 0) shutdown(server->open[i].fd, SHUT_RDWR);
    while (server->running > 0) pthread_cond_wait(&server->idle, &server->lock);
    pthread_mutex_unlock(&server->lock);
    pthread_mutex_destroy(&server->lock);
    pthread_cond_destroy(&server->idle);
}
