/* Stand-in for the GPU video encoder library (encoderlib): a plain encoder device. A device context
 * is created with its Configuration and started; the engine's render-event hook takes the INIT event
 * (UnityInit) and ENCODE events (UnityFeed) and queues "encoded" frames: the init packet first
 * (rendered_time 0), then a key frame every iframe_interval frames and frames depending on the previous
 * one between, frame ids counting up, rendered_time from the feed's render meta. The frame bytes hold
 * the frame number and render time only; no image is compressed. encoded_frames hands the queued frames
 * to the callback in order. */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { Ok = 0, NullPointerPassed = 1, Panic = 2, Error = 3 };
enum { LogOff = 0, LogError = 1, LogWarn = 2, LogInfo = 3, LogDebug = 4, LogTrace = 5 };
enum { UNITY_INIT_ENCODER = 0, UNITY_FEED_IMAGE = 1, UNITY_RELEASE_ENCODER = 2 };
enum { FrameInit = 1, FrameKey = 2, FrameDependsOnPrior = 3 };

typedef struct { int32_t log_level; uint32_t max_log_wait_ms; } LoggerConfiguration;
typedef struct { int32_t level; const char *message; const char *file; uint32_t line; } LogMessage;
typedef void (*LogCallback)(LogMessage);

typedef struct { uint32_t width, height, fps, bit_rate, iframe_interval; } Configuration;
typedef struct { int64_t render_time; uint64_t frame_number; } RenderMeta;
typedef struct { void *context; void *texture_ptr; RenderMeta render_meta; } UnityFeed;
typedef struct { void *context; } UnityInit;
typedef struct { uint32_t t; uint8_t is_some; } Optionu32;
typedef struct { int32_t frame_type; uint32_t frame_id; Optionu32 depends_on; int64_t rendered_time; } FrameMeta;
typedef struct { const uint8_t *data; uint64_t len; } Sliceu8;
typedef struct { FrameMeta meta; Sliceu8 data; } EncodedVideoFrame;
typedef int32_t (*EncoderCallback)(EncodedVideoFrame, void *);

_Static_assert(sizeof(LogMessage) == 32, "LogMessage");
_Static_assert(sizeof(FrameMeta) == 24, "FrameMeta");
_Static_assert(sizeof(EncodedVideoFrame) == 40, "EncodedVideoFrame");
_Static_assert(sizeof(UnityFeed) == 32, "UnityFeed");

/* ---- logging: kept only after init_logging, handed over and cleared by process_log_messages ---- */
typedef struct { int32_t level; char *message; const char *file; uint32_t line; } Kept;
static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static int log_level = -1;
static Kept *kept;
static size_t kept_count, kept_cap;

#define LOG(level, ...) log_at(level, __FILE__, __LINE__, __VA_ARGS__)
static void log_at(int level, const char *file, uint32_t line, const char *fmt, ...)
{
    char text[512];
    va_list args;
    va_start(args, fmt);
    vsnprintf(text, sizeof text, fmt, args);
    va_end(args);
    pthread_mutex_lock(&log_lock);
    if (level <= log_level) {
        if (kept_count == kept_cap) {
            kept_cap = kept_cap ? kept_cap * 2 : 16;
            kept = realloc(kept, kept_cap * sizeof *kept);
        }
        kept[kept_count++] = (Kept){level, strdup(text), file, line};
    }
    pthread_mutex_unlock(&log_lock);
}

void init_logging(LoggerConfiguration config)
{
    pthread_mutex_lock(&log_lock);
    log_level = config.log_level;
    pthread_mutex_unlock(&log_lock);
}

void process_log_messages(LogCallback callback)
{
    pthread_mutex_lock(&log_lock);
    Kept *taken = kept;
    size_t count = kept_count;
    kept = NULL;
    kept_count = kept_cap = 0;
    pthread_mutex_unlock(&log_lock);
    for (size_t i = 0; i < count; i++) {
        if (callback)
            callback((LogMessage){taken[i].level, taken[i].message, taken[i].file, taken[i].line});
        free(taken[i].message);
    }
    free(taken);
}

uint64_t api_guard(void) { return 6683494470728052861ULL; }

/* ---- device contexts ---- */
typedef struct { FrameMeta meta; uint8_t *data; uint64_t len; } Queued;
typedef struct Device {
    Configuration config;
    bool started, initialized;
    uint32_t next_id, encoded;
    Queued *queue;
    size_t count, cap;
    struct Device *next_live;
} Device;

static pthread_mutex_t device_lock = PTHREAD_MUTEX_INITIALIZER;
static Device *live;

static bool is_live(Device *device)
{
    for (Device *d = live; d; d = d->next_live)
        if (d == device)
            return true;
    return false;
}

static void enqueue(Device *d, FrameMeta meta, const void *bytes, uint64_t len)
{
    if (d->count == d->cap) {
        d->cap = d->cap ? d->cap * 2 : 16;
        d->queue = realloc(d->queue, d->cap * sizeof *d->queue);
    }
    Queued *q = &d->queue[d->count++];
    q->meta = meta;
    q->data = malloc(len);
    memcpy(q->data, bytes, len);
    q->len = len;
}

int32_t device_context_new(void **context, Configuration config)
{
    if (!context)
        return NullPointerPassed;
    if (!config.width || !config.height || !config.fps || !config.iframe_interval) {
        LOG(LogError, "invalid encoder configuration %ux%u at %u fps, key frame every %u",
            config.width, config.height, config.fps, config.iframe_interval);
        return Error;
    }
    Device *d = calloc(1, sizeof *d);
    d->config = config;
    pthread_mutex_lock(&device_lock);
    d->next_live = live;
    live = d;
    pthread_mutex_unlock(&device_lock);
    *context = d;
    LOG(LogInfo, "encoder created: %ux%u at %u fps, %u bit/s, key frame every %u frames",
        config.width, config.height, config.fps, config.bit_rate, config.iframe_interval);
    return Ok;
}

int32_t device_context_destroy(void **context)
{
    if (!context || !*context)
        return NullPointerPassed;
    Device *d = *context;
    pthread_mutex_lock(&device_lock);
    for (Device **p = &live; *p; p = &(*p)->next_live)
        if (*p == d) {
            *p = d->next_live;
            break;
        }
    pthread_mutex_unlock(&device_lock);
    for (size_t i = 0; i < d->count; i++)
        free(d->queue[i].data);
    free(d->queue);
    free(d);
    *context = NULL;
    LOG(LogInfo, "encoder destroyed");
    return Ok;
}

static int32_t set_started(void *context, bool started)
{
    if (!context)
        return NullPointerPassed;
    pthread_mutex_lock(&device_lock);
    ((Device *)context)->started = started;
    pthread_mutex_unlock(&device_lock);
    LOG(LogInfo, started ? "encoder started" : "encoder stopped");
    return Ok;
}

int32_t device_context_start(void *context) { return set_started(context, true); }
int32_t device_context_stop(void *context) { return set_started(context, false); }

int32_t device_context_render_display_request(void *context)
{
    return context ? Ok : NullPointerPassed;
}

/* Called by the engine with the event id and the UnityInit / UnityFeed the command buffer carried. */
static void on_render_event(int event_id, void *data)
{
    if (!data)
        return;
    pthread_mutex_lock(&device_lock);
    Device *d = *(Device **)data;
    if (!is_live(d)) {
        pthread_mutex_unlock(&device_lock);
        LOG(LogError, "render event %d for an unknown encoder context", event_id);
        return;
    }
    if (!d->started) {
        pthread_mutex_unlock(&device_lock);
        LOG(LogWarn, "render event %d while the encoder is stopped", event_id);
        return;
    }
    if (event_id == UNITY_INIT_ENCODER) {
        uint32_t parameters[4] = {d->config.width, d->config.height, d->config.fps, d->config.bit_rate};
        FrameMeta meta = {FrameInit, d->next_id++, {0, 0}, 0};
        enqueue(d, meta, parameters, sizeof parameters);
        d->initialized = true;
    } else if (event_id == UNITY_FEED_IMAGE && d->initialized) {
        const UnityFeed *feed = data;
        bool key = d->encoded % d->config.iframe_interval == 0;
        FrameMeta meta = {key ? FrameKey : FrameDependsOnPrior, d->next_id, {d->next_id - 1, !key},
                          feed->render_meta.render_time};
        enqueue(d, meta, &feed->render_meta, sizeof feed->render_meta);
        d->next_id++;
        d->encoded++;
    } else if (event_id == UNITY_FEED_IMAGE) {
        pthread_mutex_unlock(&device_lock);
        LOG(LogError, "frame fed before the encoder was initialized");
        return;
    }
    pthread_mutex_unlock(&device_lock);
}

void *tvenc_rndr_ext_unity_event_hook(void) { return (void *)on_render_event; }

int32_t device_context_encoded_frames(void *context, EncoderCallback callback, void *user_data)
{
    if (!context || !callback)
        return NullPointerPassed;
    Device *d = context;
    pthread_mutex_lock(&device_lock);
    Queued *taken = d->queue;
    size_t count = d->count;
    d->queue = NULL;
    d->count = d->cap = 0;
    pthread_mutex_unlock(&device_lock);
    for (size_t i = 0; i < count; i++) {
        callback((EncodedVideoFrame){taken[i].meta, {taken[i].data, taken[i].len}}, user_data);
        free(taken[i].data);
    }
    free(taken);
    return Ok;
}
