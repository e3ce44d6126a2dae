/* Stand-in for the Windows sound device API (winmm.dll, waveOut), written from the plug-in's
 * callers in src/RoR2Mod/LaciaAudio.cs: open, prepare/unprepare, write, reset, close and the
 * byte position. No sound is made: a device thread of its own takes written buffers at the
 * opened format's bytes per second of real time (192000 for 48 kHz 16-bit stereo), marks each
 * one WHDR_DONE in its header flags when taken (the caller polls the flags; no callbacks) and
 * counts the bytes for waveOutGetPosition. Every call returns 0 (MMSYSERR_NOERROR). */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 16u
#define TIME_MS 1u
#define TIME_SAMPLES 2u
#define TIME_BYTES 4u
#define MMSYSERR_INVALHANDLE 5u
#define MMSYSERR_INVALPARAM 11u

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra; } Format;
#pragma pack(pop)
typedef struct { void *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; void *next; uintptr_t reserved; } Header;
typedef struct { uint32_t type; uint32_t value; uint32_t pad; } Position;

typedef struct {
    pthread_mutex_t lock; pthread_cond_t wake; pthread_t thread;
    Header **queue; size_t count, capacity;
    uint64_t taken;          /* bytes of finished buffers */
    double started;          /* when the head buffer began playing */
    uint32_t rate, align;    /* bytes per second, bytes per sample frame */
    int closing;
} Device;

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }
static void set_flags(Header *h, uint32_t add, uint32_t clear) {
    uint32_t f = __atomic_load_n(&h->flags, __ATOMIC_ACQUIRE);
    __atomic_store_n(&h->flags, (f | add) & ~clear, __ATOMIC_RELEASE);
}
static void pop_head(Device *d) {
    for (size_t i = 1; i < d->count; i++) d->queue[i - 1] = d->queue[i];
    d->count--;
}

static void *run(void *arg) {
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (!d->count) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        Header *h = d->queue[0];
        double end = d->started + (double)h->length / d->rate;
        if (now() < end) {
            struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
            double wait = end - now(); if (wait < 0) wait = 0;
            t.tv_sec += (time_t)wait; t.tv_nsec += (long)((wait - (time_t)wait) * 1e9);
            if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
            pthread_cond_timedwait(&d->wake, &d->lock, &t);
            continue; /* re-check: a reset or close may have emptied the queue */
        }
        d->taken += h->length; pop_head(d);
        set_flags(h, WHDR_DONE, WHDR_INQUEUE);
        /* The next buffer plays on from this one's end, or from now after an underrun. */
        double t = now(); d->started = t - end < 0.05 ? end : t;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static pthread_condattr_t *monotonic(pthread_condattr_t *a) { pthread_condattr_init(a); pthread_condattr_setclock(a, CLOCK_MONOTONIC); return a; }

uint32_t waveOutOpen(void **handle, uint32_t device, const Format *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    (void)device; (void)callback; (void)instance; (void)flags;
    if (!handle || !format) return MMSYSERR_INVALPARAM;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_INVALPARAM;
    pthread_condattr_t a;
    pthread_mutex_init(&d->lock, NULL); pthread_cond_init(&d->wake, monotonic(&a)); pthread_condattr_destroy(&a);
    d->rate = format->bytes ? format->bytes : 192000; d->align = format->align ? format->align : 1;
    pthread_create(&d->thread, NULL, run, d);
    *handle = d;
    return 0;
}

uint32_t waveOutPrepareHeader(void *handle, Header *h, uint32_t size) {
    if (!handle) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(Header)) return MMSYSERR_INVALPARAM;
    set_flags(h, WHDR_PREPARED, 0);
    return 0;
}

uint32_t waveOutUnprepareHeader(void *handle, Header *h, uint32_t size) {
    if (!handle) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(Header)) return MMSYSERR_INVALPARAM;
    set_flags(h, 0, WHDR_PREPARED);
    return 0;
}

uint32_t waveOutWrite(void *handle, Header *h, uint32_t size) {
    Device *d = handle;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(Header)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    if (d->count == d->capacity) {
        size_t capacity = d->capacity ? d->capacity * 2 : 8;
        Header **grown = realloc(d->queue, capacity * sizeof *grown);
        if (!grown) { pthread_mutex_unlock(&d->lock); return MMSYSERR_INVALPARAM; }
        d->queue = grown; d->capacity = capacity;
    }
    if (!d->count) d->started = now();
    d->queue[d->count++] = h;
    set_flags(h, WHDR_INQUEUE, WHDR_DONE);
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Returns every queued buffer marked done and sets the position back to zero. */
uint32_t waveOutReset(void *handle) {
    Device *d = handle;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (size_t i = 0; i < d->count; i++) set_flags(d->queue[i], WHDR_DONE, WHDR_INQUEUE);
    d->count = 0; d->taken = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveOutClose(void *handle) {
    Device *d = handle;
    if (!d) return MMSYSERR_INVALHANDLE;
    waveOutReset(d);
    pthread_mutex_lock(&d->lock); d->closing = 1; pthread_cond_signal(&d->wake); pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_cond_destroy(&d->wake); pthread_mutex_destroy(&d->lock);
    free(d->queue); free(d);
    return 0;
}

/* Bytes taken so far, including the part of the playing buffer that real time has reached.
 * TIME_SAMPLES and TIME_MS are converted; any other type is answered as TIME_BYTES. */
uint32_t waveOutGetPosition(void *handle, Position *p, uint32_t size) {
    Device *d = handle;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!p || size < sizeof(Position)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint64_t bytes = d->taken;
    if (d->count) {
        double part = (now() - d->started) * d->rate;
        if (part > 0) bytes += part < d->queue[0]->length ? (uint64_t)part / d->align * d->align : d->queue[0]->length;
    }
    pthread_mutex_unlock(&d->lock);
    if (p->type == TIME_SAMPLES) p->value = (uint32_t)(bytes / d->align);
    else if (p->type == TIME_MS) p->value = (uint32_t)(bytes * 1000 / d->rate);
    else { p->type = TIME_BYTES; p->value = (uint32_t)bytes; }
    return 0;
}
