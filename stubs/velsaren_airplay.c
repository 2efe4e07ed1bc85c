/* A stand-in for the maker's native AirPlay library velsaren_airplay, which this source does not
 * hold, written from what DesktopAirPlay calls, so that the receiver runs from what a test client
 * sends. It does not do AirPlay: no pairing, no encryption, no RTSP, no timing or volume from the
 * sender, and the key file is not used. It listens on TCP 7000 and reads frames of
 * [u32 big-endian length][i32 big-endian codec][length bytes]: a negative codec is video in the
 * container the caller picks by it, 0 and above an audio type. Its audio "decoder" reads a packet as
 * 16-bit little-endian samples, and its sound device drops what it is given.
 * Built on Linux by test.sh: cc -shared -fPIC -pthread -o libvelsaren_airplay.so velsaren_airplay.c */
#include <stdio.h>
#include "listener.h"

typedef int (*begin_fn)(uint64_t id, const char *peer);
typedef void (*end_fn)(uint64_t id);
typedef void (*packet_fn)(uint64_t id, const uint8_t *bytes, int size, int codec);
typedef void (*volume_fn)(uint64_t id, float db);
typedef int (*register_fn)(const char *name, uint16_t port, const uint8_t *txt, int bytes, int mirror);

#define PORT 7000

/* The calls carry no handle, so there is one receiver a process. */
static struct server airplay;
static int started;
static begin_fn begin;
static end_fn end;
static packet_fn packet;

static void serve(struct server *server, uint64_t id, int fd, const char *address)
{
    (void)server;
    /* 0 from begin refuses the sender. */
    if (!begin(id, address)) return;
    uint8_t codec[4];
    uint32_t length;
    for (uint8_t *payload; (payload = read_frame(fd, codec, sizeof codec, &length)); free(payload))
        packet(id, payload, (int)length, (int32_t)be32(codec));
    end(id);
}

/* Appends one TXT entry: its length in one byte, then its text. */
static int entry(uint8_t *txt, int at, const char *text)
{
    size_t length = strlen(text);
    if (length > 255) length = 255;
    txt[at] = (uint8_t)length;
    memcpy(txt + at + 1, text, length);
    return at + 1 + (int)length;
}

int velsaren_start(const char *name, const char *id, const uint8_t *mac, const char *key,
    begin_fn on_begin, end_fn on_end, packet_fn on_packet, volume_fn on_volume, register_fn on_register)
{
    (void)key; (void)on_volume;
    if (started) return 0;
    begin = on_begin; end = on_end; packet = on_packet;
    if (server_start(&airplay, PORT, serve) < 0) return 0;
    started = 1;
    char text[300];
    uint8_t txt[600];
    snprintf(text, sizeof text, "deviceid=%02X:%02X:%02X:%02X:%02X:%02X", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
    int bytes = entry(txt, 0, text);
    snprintf(text, sizeof text, "id=%s", id);
    bytes = entry(txt, bytes, text);
    on_register(name, PORT, txt, bytes, 1);
    return PORT;
}

/* Its thread then reads the end of the stream and calls end, as when the sender leaves. */
void velsaren_disconnect(uint64_t id)
{
    if (!started) return;
    pthread_mutex_lock(&airplay.lock);
    for (int i = 0; i < MAX_CONNECTIONS; i++)
        if (airplay.open[i].fd >= 0 && airplay.open[i].id == id) shutdown(airplay.open[i].fd, SHUT_RDWR);
    pthread_mutex_unlock(&airplay.lock);
}

void velsaren_stop(void)
{
    if (!started) return;
    server_stop(&airplay);
    started = 0;
}

/* Handles are bare allocations: non-zero from open until close, standing for nothing more. */
intptr_t velsaren_audio_open(int type)
{
    (void)type;
    return (intptr_t)malloc(1);
}

int velsaren_audio_decode(intptr_t handle, const uint8_t *bytes, int count, int16_t *pcm, int capacity)
{
    (void)handle;
    int samples = count / 2;
    if (samples > capacity) samples = capacity;
    for (int i = 0; i < samples; i++) pcm[i] = (int16_t)(bytes[2 * i] | bytes[2 * i + 1] << 8);
    return samples;
}

void velsaren_audio_close(intptr_t handle)
{
    free((void *)handle);
}

intptr_t velsaren_sound_open(void)
{
    return (intptr_t)malloc(1);
}

void velsaren_sound_write(intptr_t stream, const int16_t *samples, int count, float gain)
{
    (void)stream; (void)samples; (void)count; (void)gain;
}

void velsaren_sound_close(intptr_t stream)
{
    free((void *)stream);
}
