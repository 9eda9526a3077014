/* Stand-in for the transcribe.cpp 0.4.2 native library (transcribe.dll), which cannot be had here.
 * It exposes exactly the C functions and struct layouts that Dallavel.Transcription.TranscribeCpp
 * calls and checks. Its devices are the CPU and, when the Vulkan backend is started, a Vulkan
 * device standing for the stand-in graphics card of stubs/Gpu; both compute alike. It recognizes
 * no words: a run describes the voiced spans it finds in the samples it is given (their times and
 * pitch), so the text always comes from the audio.
 * Built by stubs/build.sh (or 003's csproj) into <app>/transcribe-cpp/transcribe.dll. */
#include <math.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

struct transcribe_backend_init_params { uint64_t struct_size; const char *artifact_dir; uint32_t allowed_backends; };
struct transcribe_device_info {
    uint64_t struct_size; const char *name, *description, *kind, *device_id;
    uint64_t memory_total, memory_free; int32_t device_type; };
struct transcribe_model_load_params { uint64_t struct_size; int32_t backend; void *device; bool no_mmap; };
struct transcribe_session_params { uint64_t struct_size; int32_t threads, kv_type, context; };
struct transcribe_run_params {
    uint64_t struct_size; int32_t task, timestamps, punctuation, normalization, diarize;
    const char *language, *target_language; bool keep_special_tags; const void *family;
    int32_t speculative_drafts; const char *const *vocabulary; int32_t vocabulary_count;
    const char *prompt, *prefix; };
typedef void (*transcribe_log_cb)(int level, const char *text, void *user);

typedef struct transcribe_model { char backend[8]; } transcribe_model;
typedef struct transcribe_session { char *text; } transcribe_session;

enum { OK = 0, ERR_INVALID_ARG = 1, ERR_FILE = 3, ERR_BACKEND = 8, ERR_NOT_INITIALIZED = 9, ERR_INPUT_TOO_SHORT = 21 };

static transcribe_log_cb log_cb;
static void *log_user;
static uint32_t backends;
static int cpu_device = 1, gpu_device = 2;
/* The stand-in card: the name and memory stubs/Gpu/StandInGpu.cs gives the adapter. */
static const uint64_t gpu_memory = 4ull << 30;

EXPORT size_t transcribe_abi_struct_size(int id)
{
    switch (id) {
    case 15: return sizeof(struct transcribe_backend_init_params);
    case 13: return sizeof(struct transcribe_device_info);
    case 0: return sizeof(struct transcribe_model_load_params);
    case 1: return sizeof(struct transcribe_session_params);
    case 2: return sizeof(struct transcribe_run_params);
    default: return 0;
    }
}

EXPORT const char *transcribe_version(void) { return "0.4.2-standin"; }

EXPORT const char *transcribe_status_string(int status)
{
    switch (status) {
    case OK: return "ok";
    case ERR_INVALID_ARG: return "invalid argument";
    case ERR_FILE: return "cannot open the model file";
    case ERR_BACKEND: return "backend not available";
    case ERR_NOT_INITIALIZED: return "backends not initialized";
    case ERR_INPUT_TOO_SHORT: return "input too short";
    default: return NULL;
    }
}

EXPORT void transcribe_log_set(transcribe_log_cb cb, void *user) { log_cb = cb; log_user = user; }

EXPORT void transcribe_backend_init_params_init(struct transcribe_backend_init_params *p)
{ memset(p, 0, sizeof *p); p->struct_size = sizeof *p; p->allowed_backends = 1; }
EXPORT void transcribe_device_info_init(struct transcribe_device_info *p) { memset(p, 0, sizeof *p); p->struct_size = sizeof *p; }
EXPORT void transcribe_model_load_params_init(struct transcribe_model_load_params *p)
{ memset(p, 0, sizeof *p); p->struct_size = sizeof *p; p->backend = 1; }
EXPORT void transcribe_session_params_init(struct transcribe_session_params *p) { memset(p, 0, sizeof *p); p->struct_size = sizeof *p; }
EXPORT void transcribe_run_params_init(struct transcribe_run_params *p) { memset(p, 0, sizeof *p); p->struct_size = sizeof *p; }

EXPORT int transcribe_init_backends_ex(const struct transcribe_backend_init_params *p)
{
    if (!p || !(p->allowed_backends & 1)) return ERR_INVALID_ARG;
    /* The CPU, and Vulkan when asked for. */
    backends = p->allowed_backends & 5;
    return OK;
}

/* The Vulkan device comes first, as ggml lists GPUs before the CPU. */
EXPORT int transcribe_device_count(void) { return !backends ? 0 : (backends & 4) ? 2 : 1; }
EXPORT void *transcribe_device_get(int index)
{
    if (index < 0 || index >= transcribe_device_count()) return NULL;
    return (backends & 4) && index == 0 ? &gpu_device : &cpu_device;
}

EXPORT int transcribe_device_get_info(void *dev, struct transcribe_device_info *d)
{
    if (!d) return ERR_INVALID_ARG;
    if (dev == &cpu_device) {
        d->name = "CPU"; d->description = "CPU"; d->kind = "cpu"; d->device_id = "cpu0";
        d->memory_total = d->memory_free = 0; d->device_type = 0;
    } else if (dev == &gpu_device && (backends & 4)) {
        d->name = "Vulkan0"; d->description = "Stand-in GPU"; d->kind = "gpu"; d->device_id = "vulkan0";
        d->memory_total = d->memory_free = gpu_memory; d->device_type = 1;
    } else return ERR_INVALID_ARG;
    return OK;
}

EXPORT int transcribe_model_load_file(const char *path, const struct transcribe_model_load_params *p, transcribe_model **out)
{
    if (!path || !p || !out) return ERR_INVALID_ARG;
    *out = NULL;
    if (!backends) return ERR_NOT_INITIALIZED;
    /* 1 = CPU; 3 = Vulkan, on the Vulkan device once that backend is started. */
    bool gpu = p->backend == 3;
    if (!(p->backend == 1 || (gpu && (backends & 4) && p->device == &gpu_device))) return ERR_BACKEND;
    FILE *f = fopen(path, "rb");
    if (!f) return ERR_FILE;
    fclose(f);
    transcribe_model *m = calloc(1, sizeof *m);
    strcpy(m->backend, gpu ? "Vulkan" : "CPU");
    *out = m;
    return OK;
}

EXPORT const char *transcribe_model_backend(transcribe_model *m) { return m ? m->backend : NULL; }
EXPORT void transcribe_model_free(transcribe_model *m) { free(m); }
EXPORT bool transcribe_model_supports(transcribe_model *m, int feature) { return m && (feature == 7 || feature == 8); }

EXPORT int transcribe_session_init(transcribe_model *m, const struct transcribe_session_params *p, transcribe_session **out)
{
    if (!m || !p || !out) return ERR_INVALID_ARG;
    *out = calloc(1, sizeof **out);
    return OK;
}

EXPORT void transcribe_session_free(transcribe_session *s) { if (s) { free(s->text); free(s); } }

/* Pitch of one 40 ms frame by autocorrelation over 60..400 Hz; 0 when nothing periodic. */
static double pitch(const float *x, int n)
{
    int best = 0; double best_r = 0, e = 0;
    for (int i = 0; i < n; i++) e += (double)x[i] * x[i];
    if (e <= 0) return 0;
    for (int lag = 16000 / 400; lag <= 16000 / 60 && lag < n; lag++) {
        double r = 0;
        for (int i = 0; i + lag < n; i++) r += (double)x[i] * x[i + lag];
        if (r > best_r) { best_r = r; best = lag; }
    }
    if (!best || best_r <= 0.3 * e) return 0;
    /* The shortest period nearly as strong as the best, so a multiple of it is not taken instead. */
    for (int lag = 16000 / 400; lag < best; lag++) {
        double r = 0;
        for (int i = 0; i + lag < n; i++) r += (double)x[i] * x[i + lag];
        if (r > 0.9 * best_r) {
            double before = 0, after = 0;
            for (int i = 0; i + lag + 1 < n; i++) { before += (double)x[i] * x[i + lag - 1]; after += (double)x[i] * x[i + lag + 1]; }
            if (r >= before && r >= after) return 16000.0 / lag;
        }
    }
    return 16000.0 / best;
}

EXPORT int transcribe_run(transcribe_session *s, const float *samples, int count, const struct transcribe_run_params *p)
{
    if (!s || !samples || !p) return ERR_INVALID_ARG;
    free(s->text); s->text = NULL;
    if (count < 1600) return ERR_INPUT_TOO_SHORT; /* under 0.1 s */
    const int frame = 320; /* 20 ms at 16 kHz */
    int frames = count / frame;
    double *rms = malloc(sizeof(double) * frames), peak = 0;
    for (int f = 0; f < frames; f++) {
        double sum = 0;
        for (int i = 0; i < frame; i++) sum += (double)samples[f * frame + i] * samples[f * frame + i];
        rms[f] = sqrt(sum / frame);
        if (rms[f] > peak) peak = rms[f];
    }
    /* Voiced: louder than -45 dBFS and within 26 dB of the clip's loudest frame. */
    double threshold = fmax(0.0056, peak / 20);
    size_t cap = 256, len = 0;
    char *text = calloc(cap, 1);
    int spans = 0;
    for (int f = 0; f < frames;) {
        if (rms[f] < threshold) { f++; continue; }
        int start = f, quiet = 0, end = f;
        /* A span ends after 200 ms below the threshold. */
        while (f < frames && quiet < 10) { if (rms[f] < threshold) quiet++; else { quiet = 0; end = f; } f++; }
        if (end - start + 1 < 5) continue; /* under 100 ms: a click */
        double hz = 0; int voiced = 0;
        for (int g = start; g + 2 <= end; g += 2) {
            double h = pitch(samples + g * frame, 2 * frame);
            if (h > 0) { hz += h; voiced++; }
        }
        char line[128];
        int n = voiced
            ? snprintf(line, sizeof line, "%sVoice from %.2f to %.2f seconds at about %d hertz.", spans ? " " : "",
                       start * 0.02, (end + 1) * 0.02, (int)lround(hz / voiced))
            : snprintf(line, sizeof line, "%sSound from %.2f to %.2f seconds.", spans ? " " : "",
                       start * 0.02, (end + 1) * 0.02);
        if (len + n + 1 > cap) { cap = (len + n + 1) * 2; text = realloc(text, cap); }
        memcpy(text + len, line, n + 1); len += n;
        spans++;
    }
    free(rms);
    s->text = text;
    return OK;
}

EXPORT const char *transcribe_full_text(transcribe_session *s) { return s && s->text ? s->text : ""; }
/* The stand-in cannot tell languages apart. */
EXPORT const char *transcribe_detected_language(transcribe_session *s) { return ""; }
