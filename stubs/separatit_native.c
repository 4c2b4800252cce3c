/*
 * Stand-in for the native engine library separatit_native.dll, which cannot be had here. It does
 * no real separation, GPU work, plug-in hosting or process capture: it exports every function that
 * NativeAudio and VstInstrument import, with their C signatures, so the app's own code runs on it
 * off Windows. The separator puts the centre (L+R)/2 into Vocals and the rest into Other, leaves
 * Bass and Drums silent and times its own calls; no GPU adapter exists; the drum kit and every
 * instrument play a short decaying tone per note-on; process capture reads silence. The test
 * project builds it with `cc -shared -fPIC -O2 ... -lm` as separatit_native.dll.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define RATE 48000.0
#define RECENT 128
#define VOICES 8
#define PI 3.14159265358979323846

static void fail(char *error, int length, const char *message, const char *subject)
{
    if (error && length > 0) snprintf(error, (size_t)length, message, subject);
}

static double now_ms(void)
{
    struct timespec time;
    clock_gettime(CLOCK_MONOTONIC, &time);
    return time.tv_sec * 1000.0 + time.tv_nsec / 1e6;
}

/* ---- separator ---- */

typedef struct
{
    int64_t steps;
    double total_ms;
    double recent[RECENT]; /* the last RECENT call times, for the p95 */
    double step_audio_ms;
} split;

typedef struct
{
    double total_ms, analysis_ms, prepare_ms, compute_ms, readback_ms, masks_ms, synthesis_ms, publish_ms;
} step_profile;

void *sep_split_open_on(const char *path, const char *backend, char *error, int length)
{
    (void)path; (void)backend;
    split *stream = calloc(1, sizeof(split));
    if (!stream) fail(error, length, "%s", "The stand-in engine is out of memory.");
    return stream;
}

void sep_split_close(void *stream) { free(stream); }

int sep_split_reset(void *stream)
{
    memset(stream, 0, sizeof(split));
    return 0;
}

/* Stems follow AudioMixer.Names (Vocals, Bass, Drums, Other), each `frames` left samples then
 * `frames` right samples. */
int sep_split_process(void *handle, const float *left, const float *right, int frames, float *output)
{
    split *stream = handle;
    double start = now_ms();
    for (int frame = 0; frame < frames; ++frame)
    {
        float centre = (left[frame] + right[frame]) * 0.5f;
        for (int stem = 0; stem < 3; ++stem)
            output[stem * 2 * frames + frame] = output[stem * 2 * frames + frames + frame] = stem == 0 ? centre : 0;
        output[6 * frames + frame] = left[frame] - centre;
        output[7 * frames + frame] = right[frame] - centre;
    }
    double elapsed = now_ms() - start;
    stream->recent[stream->steps % RECENT] = elapsed;
    stream->steps++;
    stream->total_ms += elapsed;
    stream->step_audio_ms = frames * 1000.0 / RATE;
    return frames;
}

static int compare(const void *a, const void *b)
{
    double x = *(const double *)a, y = *(const double *)b;
    return (x > y) - (x < y);
}

double sep_split_p95_ms(void *handle)
{
    split *stream = handle;
    int count = stream->steps < RECENT ? (int)stream->steps : RECENT;
    if (count == 0) return 0;
    double sorted[RECENT];
    memcpy(sorted, stream->recent, count * sizeof(double));
    qsort(sorted, (size_t)count, sizeof(double), compare);
    return sorted[(count * 95 + 99) / 100 - 1];
}

int64_t sep_split_steps(void *stream) { return ((split *)stream)->steps; }
double sep_split_total_ms(void *stream) { return ((split *)stream)->total_ms; }
double sep_split_step_audio_ms(void *stream) { return ((split *)stream)->step_audio_ms; }
int64_t sep_split_starved(void *stream) { (void)stream; return 0; }
int sep_split_delay(void *stream) { (void)stream; return 0; }
uint64_t sep_split_peak_model_bytes(void *stream) { (void)stream; return sizeof(split); }
const char *sep_split_device(void *stream) { (void)stream; return "CPU"; }
const char *sep_split_error(void *stream) { (void)stream; return NULL; }
int sep_split_p95_profile(void *stream, step_profile *profile) { (void)stream; (void)profile; return 0; }
int sep_split_vulkan_info(void *stream, char *info, int length) { (void)stream; (void)info; (void)length; return 0; }

/* ---- GPU: this machine has none ---- */

int sep_gpu_adapter(int ordinal, char *id, char *name, char *key, int size,
    uint64_t *available_bytes, uint64_t *total_bytes)
{
    (void)ordinal; (void)id; (void)name; (void)key; (void)size;
    *available_bytes = *total_bytes = 0;
    return 0;
}

void *sep_gpu_probe(const char *path, const char *device, int tier, double *p95, char *error, int length)
{
    (void)path; (void)tier;
    *p95 = 0;
    fail(error, length, "The stand-in engine has no GPU to run on (%s).", device);
    return NULL;
}

/* ---- tones for the drum kit and the instruments ---- */

typedef struct
{
    double rate;
    double phase[VOICES], step[VOICES], level[VOICES];
    int next;
} tones;

static tones *tones_open(double rate)
{
    tones *kit = calloc(1, sizeof(tones));
    if (kit) kit->rate = rate;
    return kit;
}

/* Messages pack status << 16 | data1 << 8 | data2; each note-on starts a tone in the next voice. */
static void tones_render(tones *kit, const uint32_t *messages, int count, float *left, float *right, int frames)
{
    for (int index = 0; index < count; ++index)
    {
        uint32_t status = messages[index] >> 16 & 0xF0, note = messages[index] >> 8 & 0x7F, velocity = messages[index] & 0x7F;
        if (status != 0x90 || velocity == 0) continue;
        kit->phase[kit->next] = 0;
        kit->step[kit->next] = 2 * PI * 440 * pow(2, (note - 69.0) / 12) / kit->rate;
        kit->level[kit->next] = 0.3 * velocity / 127;
        kit->next = (kit->next + 1) % VOICES;
    }
    /* About 0.15 s to fall by 60 dB. */
    double decay = pow(0.001, 1 / (0.15 * kit->rate));
    for (int frame = 0; frame < frames; ++frame)
    {
        double sample = 0;
        for (int voice = 0; voice < VOICES; ++voice)
        {
            sample += sin(kit->phase[voice]) * kit->level[voice];
            kit->phase[voice] = fmod(kit->phase[voice] + kit->step[voice], 2 * PI);
            kit->level[voice] *= decay;
        }
        left[frame] = right[frame] = (float)sample;
    }
}

void *sep_drums_open(double rate) { return tones_open(rate); }
void sep_drums_close(void *kit) { free(kit); }
void sep_drums_render(void *kit, const uint32_t *messages, int count, float *left, float *right, int frames)
{
    tones_render(kit, messages, count, left, right, frames);
}

static int exists(const char *path)
{
    struct stat info;
    return stat(path, &info) == 0;
}

void *sm_vst_open(const char *path, const char *id, double rate, char *error, int length)
{
    (void)id;
    if (!exists(path))
    {
        fail(error, length, "The instrument %s does not exist.", path);
        return NULL;
    }
    tones *plugin = tones_open(rate);
    if (!plugin) fail(error, length, "%s", "The stand-in engine is out of memory.");
    return plugin;
}

void sm_vst_close(void *plugin) { free(plugin); }
void sm_vst_process(void *plugin, const uint32_t *midi, int count, float *left, float *right, int frames)
{
    tones_render(plugin, midi, count, left, right, frames);
}
void *sm_vst_editor_window(void *plugin, void *parent) { (void)plugin; (void)parent; return NULL; }
void sm_vst_remove_editor(void *plugin) { (void)plugin; }

/* Writes one entry named after the file; a .dll is a VST2 plug-in, whose id is "legacy". */
int sm_vst_probe(const char *path, const char *result_path)
{
    if (!exists(path)) return 1;
    const char *name = strrchr(path, '/');
    const char *other = strrchr(path, '\\');
    if (other && (!name || other > name)) name = other;
    name = name ? name + 1 : path;
    const char *extension = strrchr(name, '.');
    int legacy = extension && (strcmp(extension, ".dll") == 0 || strcmp(extension, ".DLL") == 0);
    size_t length = extension ? (size_t)(extension - name) : strlen(name);
    FILE *file = fopen(result_path, "w");
    if (!file) return 1;
    fprintf(file, "[{\"id\":\"%s\",\"name\":\"", legacy ? "legacy" : "stand-in");
    for (size_t index = 0; index < length; ++index)
    {
        unsigned char c = (unsigned char)name[index];
        if (c == '"' || c == '\\') fprintf(file, "\\%c", c);
        else if (c < 0x20) fprintf(file, "\\u%04x", c);
        else fputc(c, file);
    }
    fputs("\"}]", file);
    return fclose(file) == 0 ? 0 : 1;
}

/* ---- connection cue ---- */

typedef struct
{
    int length, played;
} cue;

void *sep_connection_cue_open(int delay)
{
    cue *sound = calloc(1, sizeof(cue));
    if (sound) sound->length = delay;
    return sound;
}

void sep_connection_cue_close(void *sound) { free(sound); }

/* Output holds `frames` gains, then `frames` samples added to the mix: gain 1 and a soft 660 Hz
 * tone under a sine window for the delay's frames, then a negative result. */
int sep_connection_cue_render(void *handle, int frames, int enabled, float *output)
{
    cue *sound = handle;
    if (sound->played >= sound->length) return -1;
    for (int frame = 0; frame < frames; ++frame, ++sound->played)
    {
        double window = sound->played < sound->length ? sin(PI * sound->played / sound->length) : 0;
        output[frame] = 1;
        output[frames + frame] = enabled ? (float)(0.05 * window * sin(2 * PI * 660 * sound->played / RATE)) : 0;
    }
    return enabled;
}

/* ---- process capture ---- */

void *sep_capture_open(uint32_t pid, int include, char *error, int length)
{
    (void)pid; (void)include;
    void *capture = calloc(1, 1);
    if (!capture) fail(error, length, "%s", "The stand-in engine is out of memory.");
    return capture;
}

void sep_capture_close(void *capture) { free(capture); }

int sep_capture_read(void *capture, float *destination, int frames)
{
    (void)capture;
    memset(destination, 0, (size_t)frames * 2 * sizeof(float));
    return frames;
}
