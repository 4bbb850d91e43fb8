/*
 * Stand-in for the ASIO sound card driver (a Windows COM object that NAudio 1.10 creates
 * through ole32's CoCreateInstance): a loopback "device" with 8 inputs and 2 outputs,
 * Float32LSB samples, 96000 Hz at power-on (44.1 to 192 kHz accepted), and a fixed buffer of
 * BUFFER_SIZE frames; getLatencies reports the buffer size for input and output.
 *
 * Built as libole32.Dll.so next to NAudio.dll, where Mono finds it for DllImport("ole32.Dll").
 * CoCreateInstance accepts any CLSID/IID and returns an IASIO object in NAudio 1.10's vtable
 * order. While started, a driver thread calls bufferSwitch(index, 1) once per buffer period
 * (BUFFER_SIZE / sample rate, paced by CLOCK_MONOTONIC). Each output channel comes back on
 * the input of the same number two buffers later (input + output latency, as on a real device's
 * loopback); the other inputs carry zeros.
 *
 * A sound calibrator held to a microphone is imitated by a steady sine added to one input:
 *   ASIO_LOOPBACK_SINE_INPUT      input channel number, 1-based (unset, empty or 0: no sine)
 *   ASIO_LOOPBACK_SINE_FREQUENCY  Hz, default 1000
 *   ASIO_LOOPBACK_SINE_AMPLITUDE  peak, full scale = 1.0, default 0.1
 * They are read at every start().
 *
 * Tolerated as NAudio calls them: init twice, disposeBuffers without createBuffers, more
 * Releases than AddRefs (an object is never freed), stop/dispose from inside bufferSwitch.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NUM_IN 8
#define NUM_OUT 2
#define BUFFER_SIZE 1024
#define SAMPLE_TYPE_FLOAT32LSB 19

enum { ASE_OK = 0, ASE_NotPresent = -1000, ASE_InvalidParameter = -998, ASE_InvalidMode = -997,
       ASE_NoClock = -995, ASE_NoMemory = -994 };

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { int32_t isInput, channelNum; void *buffers[2]; } AsioBufferInfo;   /* 24 B */
typedef struct { int32_t channel, isInput, isActive, channelGroup; uint32_t type; char name[32]; }
    AsioChannelInfo;                                                                /* 52 B */
typedef struct {
    void (*bufferSwitch)(int32_t index, int32_t directProcess);
    void (*sampleRateDidChange)(double rate);
    int32_t (*asioMessage)(int32_t selector, int32_t value, void *msg, double *opt);
    void *(*bufferSwitchTimeInfo)(void *params, int32_t index, int32_t directProcess);
} AsioCallbacks;

typedef struct Driver Driver;
struct Driver {
    const struct Vtbl *vtbl;            /* a COM object starts with its vtable pointer */
    atomic_int refs;
    pthread_mutex_t lock;
    pthread_cond_t idle;
    double rate;
    int32_t bufsize;                    /* frames per half buffer, as created */
    float *in[NUM_IN], *out[NUM_OUT];   /* 2 halves each, NULL where not created */
    AsioCallbacks cb;
    int has_buffers, free_pending;
    int running, active;                /* asked to run / thread alive */
    pthread_t thread;
    int64_t position, stamp_ns;         /* of the latest bufferSwitch */
    int sine_ch;                        /* 0-based, -1 none */
    double sine_freq, sine_amp;
    char error[128];
};

static int rate_ok(double r)
{
    static const double rates[] = { 44100, 48000, 88200, 96000, 176400, 192000 };
    for (size_t i = 0; i < sizeof rates / sizeof *rates; i++)
        if (r == rates[i]) return 1;
    return 0;
}

static int64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000000000 + t.tv_nsec;
}

static void free_buffers(Driver *d)     /* with d->lock held and no thread running */
{
    for (int c = 0; c < NUM_IN; c++) { free(d->in[c]); d->in[c] = NULL; }
    for (int c = 0; c < NUM_OUT; c++) { free(d->out[c]); d->out[c] = NULL; }
    memset(&d->cb, 0, sizeof d->cb);
    d->has_buffers = d->free_pending = 0;
}

static void read_sine_settings(Driver *d)
{
    const char *ch = getenv("ASIO_LOOPBACK_SINE_INPUT");
    const char *f = getenv("ASIO_LOOPBACK_SINE_FREQUENCY");
    const char *a = getenv("ASIO_LOOPBACK_SINE_AMPLITUDE");
    d->sine_ch = -1;
    d->sine_freq = f && *f ? atof(f) : 1000.0;
    d->sine_amp = a && *a ? atof(a) : 0.1;
    if (!ch || !*ch || atoi(ch) == 0) return;
    if (atoi(ch) < 1 || atoi(ch) > NUM_IN || d->sine_freq <= 0)
        fprintf(stderr, "asio loopback: ignoring sine settings (input 1..%d, frequency > 0)\n", NUM_IN);
    else
        d->sine_ch = atoi(ch) - 1;
}

/* Before bufferSwitch(cur): input half cur = output half cur, written two switches ago (the
 * reported input + output latency), plus the sine. */
static void fill_inputs(Driver *d, int cur, int64_t k, double *phase)
{
    int n = d->bufsize;
    for (int c = 0; c < NUM_IN; c++) {
        float *in = d->in[c] ? d->in[c] + (size_t)cur * n : NULL;
        if (!in) continue;
        if (c < NUM_OUT && d->out[c] && k > 1) memcpy(in, d->out[c] + (size_t)cur * n, n * sizeof(float));
        else memset(in, 0, n * sizeof(float));
        if (c != d->sine_ch) continue;
        double step = d->sine_freq / d->rate;
        for (int i = 0; i < n; i++) {
            in[i] += (float)(d->sine_amp * sin(2 * M_PI * *phase));
            if ((*phase += step) >= 1) *phase -= floor(*phase);
        }
    }
}

/* Mono, looked up at run time (absent outside Mono). A native thread that calls into managed code
 * is a foreground thread there: Mono waits for it at exit, and a callback while the runtime shuts
 * down blocks forever or crashes. On Windows the process exit simply ends the driver's thread.
 * So the thread attaches itself with a "manage" callback, which Mono calls only at exit, before it
 * waits for foreground threads, and the thread leaves as soon as the runtime is shutting down
 * (also after Environment.Exit). */
static struct {
    void *(*root_domain)(void);
    void *(*thread_attach)(void *domain);
    void (*set_manage_callback)(void *thread, int32_t (*callback)(void *thread));
    int32_t (*is_shutting_down)(void);
} mono;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;
static atomic_int exit_seen;

static void find_mono(void)
{
    *(void **)&mono.root_domain = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    *(void **)&mono.thread_attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    *(void **)&mono.set_manage_callback = dlsym(RTLD_DEFAULT, "mono_thread_set_manage_callback");
    *(void **)&mono.is_shutting_down = dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
}
static int32_t on_runtime_exit(void *thread) { (void)thread; atomic_store(&exit_seen, 1); return 1; }
static int runtime_exiting(void)
{
    pthread_once(&mono_once, find_mono);
    return atomic_load(&exit_seen) || (mono.is_shutting_down && mono.is_shutting_down());
}
static void attach_to_mono(void)
{
    pthread_once(&mono_once, find_mono);
    void *domain = mono.root_domain && mono.thread_attach && mono.set_manage_callback ? mono.root_domain() : NULL;
    if (domain) mono.set_manage_callback(mono.thread_attach(domain), on_runtime_exit);
}

static void *driver_thread(void *arg)
{
    Driver *d = arg;
    attach_to_mono();
    int64_t base = now_ns();
    double phase = 0;
    for (int64_t k = 0;; k++) {
        int64_t due = base + (int64_t)((double)(k + 1) * d->bufsize * 1e9 / d->rate);
        struct timespec t = { due / 1000000000, due % 1000000000 };
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, NULL) != 0) { }
        pthread_mutex_lock(&d->lock);
        if (!d->running || runtime_exiting()) {  /* leave; free what a dispose from inside a switch left */
            if (d->free_pending) free_buffers(d);
            d->active = 0;
            pthread_cond_broadcast(&d->idle);
            pthread_mutex_unlock(&d->lock);
            return NULL;
        }
        pthread_mutex_unlock(&d->lock);
        int cur = (int)(k & 1);
        fill_inputs(d, cur, k, &phase);
        d->position = k * d->bufsize;
        d->stamp_ns = now_ns();
        d->cb.bufferSwitch(cur, 1);
    }
}

static int on_driver_thread(Driver *d) { return d->active && pthread_equal(pthread_self(), d->thread); }

/* Waits for the thread to leave, unless called from it or while the runtime shuts down (then a
 * bufferSwitch in progress never returns), and at most 2 s. A thread still active afterwards
 * frees the buffers itself (free_pending). */
static void stop_locked(Driver *d)
{
    d->running = 0;
    if (on_driver_thread(d) || runtime_exiting()) return;
    struct timespec until;
    clock_gettime(CLOCK_MONOTONIC, &until);
    until.tv_sec += 2;
    while (d->active && pthread_cond_timedwait(&d->idle, &d->lock, &until) == 0) { }
}

/* ---- IUnknown ---- */
static int32_t query_interface(Driver *d, const GUID *riid, void **ppv)
{
    (void)riid;
    atomic_fetch_add(&d->refs, 1);
    *ppv = d;
    return 0;
}
static uint32_t add_ref(Driver *d) { return (uint32_t)atomic_fetch_add(&d->refs, 1) + 1; }
static uint32_t release(Driver *d)
{
    int r = atomic_load(&d->refs);
    while (r > 0 && !atomic_compare_exchange_weak(&d->refs, &r, r - 1)) { }
    if (r > 1) return (uint32_t)(r - 1);
    pthread_mutex_lock(&d->lock);       /* last (or extra) Release: stop, drop buffers, keep the object */
    stop_locked(d);
    if (d->active) d->free_pending = 1; else free_buffers(d);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* ---- IASIO ---- */
static int32_t init(Driver *d, void *sys) { (void)d; (void)sys; return 1; }
static void get_driver_name(Driver *d, char *name) { (void)d; strcpy(name, "ASIO Loopback Stand-in"); }
static int32_t get_driver_version(Driver *d) { (void)d; return 1; }
static void get_error_message(Driver *d, char *msg) { strcpy(msg, d->error); }   /* NAudio passes 256 chars */

static int32_t start(Driver *d)
{
    int32_t r = ASE_OK;
    pthread_mutex_lock(&d->lock);
    if (!d->has_buffers || d->free_pending) { r = ASE_InvalidMode; snprintf(d->error, sizeof d->error, "start before createBuffers"); }
    else if (d->active) d->running = 1;             /* still running, or stopping from inside a switch */
    else {
        read_sine_settings(d);
        d->running = d->active = 1;
        if (pthread_create(&d->thread, NULL, driver_thread, d) != 0) {
            d->running = d->active = 0;
            r = ASE_NoMemory;
            snprintf(d->error, sizeof d->error, "cannot create the driver thread");
        } else pthread_detach(d->thread);
    }
    pthread_mutex_unlock(&d->lock);
    return r;
}

static int32_t stop(Driver *d)
{
    pthread_mutex_lock(&d->lock);
    stop_locked(d);
    pthread_mutex_unlock(&d->lock);
    return ASE_OK;
}

static int32_t get_channels(Driver *d, int32_t *in, int32_t *out) { (void)d; *in = NUM_IN; *out = NUM_OUT; return ASE_OK; }
static int32_t get_latencies(Driver *d, int32_t *in, int32_t *out) { *in = *out = d->bufsize; return ASE_OK; }

static int32_t get_buffer_size(Driver *d, int32_t *min, int32_t *max, int32_t *pref, int32_t *gran)
{
    (void)d;
    *min = *max = *pref = BUFFER_SIZE;
    *gran = 0;
    return ASE_OK;
}

static int32_t can_sample_rate(Driver *d, double r) { (void)d; return rate_ok(r) ? ASE_OK : ASE_NoClock; }
static int32_t get_sample_rate(Driver *d, double *r) { *r = d->rate; return ASE_OK; }
static int32_t set_sample_rate(Driver *d, double r)
{
    if (!rate_ok(r)) { snprintf(d->error, sizeof d->error, "sample rate %g not supported", r); return ASE_NoClock; }
    pthread_mutex_lock(&d->lock);
    d->rate = r;
    pthread_mutex_unlock(&d->lock);
    return ASE_OK;
}

static int32_t get_clock_sources(Driver *d, int64_t *clocks, int32_t num) { (void)d; (void)num; if (clocks) *clocks = 0; return ASE_OK; }
static int32_t set_clock_source(Driver *d, int32_t ref) { (void)d; (void)ref; return ASE_OK; }

static int32_t get_sample_position(Driver *d, int64_t *pos, uint32_t stamp[2])
{
    *pos = d->position;
    stamp[0] = (uint32_t)((uint64_t)d->stamp_ns >> 32);   /* hi, lo */
    stamp[1] = (uint32_t)d->stamp_ns;
    return ASE_OK;
}

static int32_t get_channel_info(Driver *d, AsioChannelInfo *info)
{
    int c = info->channel, input = info->isInput != 0;
    if (c < 0 || c >= (input ? NUM_IN : NUM_OUT)) return ASE_InvalidParameter;
    info->isActive = (input ? d->in[c] : d->out[c]) != NULL;
    info->channelGroup = 0;
    info->type = SAMPLE_TYPE_FLOAT32LSB;
    snprintf(info->name, sizeof info->name, "%s %d", input ? "Input" : "Output", c + 1);
    return ASE_OK;
}

static int32_t create_buffers(Driver *d, AsioBufferInfo *infos, int32_t num, int32_t size, const AsioCallbacks *cb)
{
    if (!infos || num <= 0 || size <= 0 || !cb || !cb->bufferSwitch) return ASE_InvalidParameter;
    for (int i = 0; i < num; i++) {
        int c = infos[i].channelNum;
        if (c < 0 || c >= (infos[i].isInput ? NUM_IN : NUM_OUT)) return ASE_InvalidParameter;
    }
    pthread_mutex_lock(&d->lock);
    stop_locked(d);
    if (d->active) { pthread_mutex_unlock(&d->lock); return ASE_InvalidMode; }  /* from inside bufferSwitch */
    free_buffers(d);
    d->bufsize = size;
    for (int i = 0; i < num; i++) {
        float **slot = infos[i].isInput ? &d->in[infos[i].channelNum] : &d->out[infos[i].channelNum];
        if (!*slot && !(*slot = calloc(2 * (size_t)size, sizeof(float)))) {
            free_buffers(d);
            d->bufsize = BUFFER_SIZE;
            pthread_mutex_unlock(&d->lock);
            return ASE_NoMemory;
        }
        infos[i].buffers[0] = *slot;
        infos[i].buffers[1] = *slot + size;
    }
    d->cb = *cb;                        /* NAudio's copy is freed in disposeBuffers */
    d->has_buffers = 1;
    pthread_mutex_unlock(&d->lock);
    return ASE_OK;
}

static int32_t dispose_buffers(Driver *d)
{
    pthread_mutex_lock(&d->lock);
    stop_locked(d);
    if (d->active) d->free_pending = 1; /* called from inside bufferSwitch: free when the thread leaves */
    else free_buffers(d);
    d->bufsize = BUFFER_SIZE;
    pthread_mutex_unlock(&d->lock);
    return ASE_OK;
}

static int32_t control_panel(Driver *d) { (void)d; return ASE_OK; }
static int32_t future(Driver *d, int32_t selector, void *opt) { (void)d; (void)selector; (void)opt; return ASE_NotPresent; }
static int32_t output_ready(Driver *d) { (void)d; return ASE_NotPresent; }

/* NAudio 1.10's slot order: IUnknown (0-2), then IASIO (3-23). */
static const struct Vtbl {
    int32_t (*query_interface)(Driver *, const GUID *, void **);
    uint32_t (*add_ref)(Driver *);
    uint32_t (*release)(Driver *);
    int32_t (*init)(Driver *, void *);
    void (*get_driver_name)(Driver *, char *);
    int32_t (*get_driver_version)(Driver *);
    void (*get_error_message)(Driver *, char *);
    int32_t (*start)(Driver *);
    int32_t (*stop)(Driver *);
    int32_t (*get_channels)(Driver *, int32_t *, int32_t *);
    int32_t (*get_latencies)(Driver *, int32_t *, int32_t *);
    int32_t (*get_buffer_size)(Driver *, int32_t *, int32_t *, int32_t *, int32_t *);
    int32_t (*can_sample_rate)(Driver *, double);
    int32_t (*get_sample_rate)(Driver *, double *);
    int32_t (*set_sample_rate)(Driver *, double);
    int32_t (*get_clock_sources)(Driver *, int64_t *, int32_t);
    int32_t (*set_clock_source)(Driver *, int32_t);
    int32_t (*get_sample_position)(Driver *, int64_t *, uint32_t[2]);
    int32_t (*get_channel_info)(Driver *, AsioChannelInfo *);
    int32_t (*create_buffers)(Driver *, AsioBufferInfo *, int32_t, int32_t, const AsioCallbacks *);
    int32_t (*dispose_buffers)(Driver *);
    int32_t (*control_panel)(Driver *);
    int32_t (*future)(Driver *, int32_t, void *);
    int32_t (*output_ready)(Driver *);
} vtbl = {
    query_interface, add_ref, release, init, get_driver_name, get_driver_version, get_error_message,
    start, stop, get_channels, get_latencies, get_buffer_size, can_sample_rate, get_sample_rate,
    set_sample_rate, get_clock_sources, set_clock_source, get_sample_position, get_channel_info,
    create_buffers, dispose_buffers, control_panel, future, output_ready,
};

/* NAudio: [DllImport("ole32.Dll")] CoCreateInstance(ref clsid, IntPtr.Zero, 1, ref clsid, out ptr). */
int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *riid, void **ppv)
{
    (void)clsid; (void)outer; (void)ctx; (void)riid;
    if (!ppv) return (int32_t)0x80004003;           /* E_POINTER */
    Driver *d = calloc(1, sizeof *d);
    if (!d) { *ppv = NULL; return (int32_t)0x8007000E; }   /* E_OUTOFMEMORY */
    d->vtbl = &vtbl;
    atomic_init(&d->refs, 1);
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->idle, &ca);
    pthread_condattr_destroy(&ca);
    d->rate = 96000;
    d->bufsize = BUFFER_SIZE;
    d->sine_ch = -1;
    snprintf(d->error, sizeof d->error, "No error");
    *ppv = d;
    return 0;
}
