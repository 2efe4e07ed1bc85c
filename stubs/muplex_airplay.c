/* A stand-in for the maker's native library muplex_airplay, which this source does not hold,
 * written from what DesktopCast and the receivers' sound output call, so that the Google Cast
 * receiver runs from what a test client sends. It does not do Google Cast: no TLS, no device
 * authentication, no protobuf messages, no WebRTC mirroring session, and the Revision callback
 * is not read. It listens on TCP 8009 and reads messages of [u32 big-endian length][u8 kind]
 * [length bytes]: kind 0 is a control message, the JSON {ns, dst, body} that DesktopCast parses,
 * whose reply goes back framed the same way; kind 1 is a media frame [u32 big-endian time][u8 key]
 * [u8 channels][bytes]. Its sound device drops what it is given.
 * Built on Linux by test.sh: cc -shared -fPIC -pthread -o libmuplex_airplay.so muplex_airplay.c */
#include "listener.h"

struct callbacks {
    size_t (*control)(uint64_t id, const uint8_t *message, size_t length, uint8_t *reply, size_t capacity);
    uint64_t (*revision)(void);
    void (*frame)(uint64_t id, const uint8_t *data, size_t length, uint32_t time, int key, int channels);
    void (*end)(uint64_t id);
};

/* The server comes first, so the server a connection's thread is handed is its cast. */
struct cast { struct server server; struct callbacks callbacks; };

#define PORT 8009
#define REPLY (64 << 10)

/* MSG_NOSIGNAL: a sender that has gone must not end the whole process with SIGPIPE. */
static void write_full(int fd, const uint8_t *from, size_t count)
{
    for (size_t done = 0; done < count;) {
        ssize_t sent = send(fd, from + done, count - done, MSG_NOSIGNAL);
        if (sent < 0 && errno == EINTR) continue;
        if (sent <= 0) return;
        done += (size_t)sent;
    }
}

static void serve(struct server *server, uint64_t id, int fd, const char *address)
{
    static const char closed[] = "{\"ns\":\"local\",\"dst\":\"\",\"body\":{\"type\":\"CLOSED\"}}";
    struct callbacks *callbacks = &((struct cast *)server)->callbacks;
    uint8_t kind, reply[5 + REPLY];
    uint32_t length;
    (void)address;
    for (uint8_t *payload; (payload = read_frame(fd, &kind, 1, &length)); free(payload)) {
        if (kind == 0) {
            size_t size = callbacks->control(id, payload, length, reply + 5, REPLY);
            if (size == 0 || size > REPLY) continue;
            reply[0] = (uint8_t)(size >> 24); reply[1] = (uint8_t)(size >> 16);
            reply[2] = (uint8_t)(size >> 8); reply[3] = (uint8_t)size; reply[4] = 0;
            write_full(fd, reply, 5 + size);
        }
        else if (kind == 1 && length >= 6)
            callbacks->frame(id, payload + 6, length - 6, be32(payload), payload[4], payload[5]);
    }
    callbacks->control(id, (const uint8_t *)closed, sizeof closed - 1, reply + 5, REPLY);
    callbacks->end(id);
}

intptr_t muplex_cast_start(const struct callbacks *callbacks, uint16_t *port)
{
    struct cast *cast = malloc(sizeof *cast);
    if (!cast) return 0;
    cast->callbacks = *callbacks;
    if (server_start(&cast->server, PORT, serve) < 0) { free(cast); return 0; }
    *port = PORT;
    return (intptr_t)cast;
}

void muplex_cast_stop(intptr_t handle)
{
    server_stop(&((struct cast *)handle)->server);
    free((struct cast *)handle);
}

/* The open device is a bare allocation: non-zero from open until close, standing for nothing more. */
intptr_t muplex_sound_open_default_output(int rate, int channels, int frames)
{
    (void)rate; (void)channels; (void)frames;
    return (intptr_t)malloc(1);
}

void muplex_sound_write(intptr_t stream, const int16_t *samples, int count)
{
    (void)stream; (void)samples; (void)count;
}

void muplex_sound_close(intptr_t stream)
{
    free((void *)stream);
}
