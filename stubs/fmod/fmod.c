/*
 * Stand-in for the FMOD core library (libfmod), an audio engine and device that no package
 * registry serves. It plays no sound. It exports only the functions that the game reaches through
 * 005_EllatixFmodApi (its sound, channel, channel group, sound group and DSP code, and the system
 * start-up, sound loading and update that its GameAudio calls stand on), and keeps the state those
 * callers read back:
 *   - a system with a mixer clock that runs with real time from Init, advanced on Update;
 *   - sounds read from WAV (RIFF PCM or float) files: type, format, channels, bits, rate, length,
 *     and their samples, which Lock hands out;
 *   - channels that play, pause, loop between loop points, wait for a delay, reach their end or
 *     are stopped, with a position that follows the clock, the sound's rate and the pitch;
 *   - channel groups (the master one and created ones, with their parent and volume), sound
 *     groups, DSPs and the DSP count of each channel and group;
 *   - the integer parameters of DSPs, a return DSP's ID (numbered from 0 as returns are created)
 *     among them.
 * It also answers GetAdvancedSettings, which keeps nothing but checks the struct's size field.
 * A group's volume is only kept to be read back. Channel volumes, 3D attributes, priorities,
 * fades, other DSP parameters and the listener change nothing audible here, so those calls only
 * check their handle.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Result codes (Ellatix.FmodApi.Result). */
enum { OK = 0, ERR_FILE_BAD = 13, ERR_FILE_NOTFOUND = 18, ERR_FORMAT = 19, ERR_INITIALIZED = 27,
       ERR_INVALID_HANDLE = 30, ERR_INVALID_PARAM = 31, ERR_UNINITIALIZED = 67 };
enum { TIMEUNIT_MS = 1, TIMEUNIT_PCM = 2, TIMEUNIT_PCMBYTES = 4 };
enum { MODE_LOOP_OFF = 1, MODE_LOOP_NORMAL = 2 };
enum { SOUND_TYPE_WAV = 15 };
enum { FORMAT_PCM8 = 1, FORMAT_PCM16 = 2, FORMAT_PCM24 = 3, FORMAT_PCM32 = 4, FORMAT_PCMFLOAT = 5 };
enum { SPEAKERMODE_STEREO = 3 };
enum { DSP_TYPE_RETURN = 22, DSP_TYPE_MAX = 34 };
#define DSP_INT_PARAMETERS 32

#define MIX_RATE 48000
#define MIX_SPEAKERS 2

enum Kind { KIND_SYSTEM = 0x5359, KIND_SOUND, KIND_CHANNEL, KIND_GROUP, KIND_SOUNDGROUP, KIND_DSP, KIND_CONNECTION };

typedef struct System System;

typedef struct Object {
    int kind;
    System *system;      /* the system that made it */
    struct Object *next; /* every object a system made, freed with it */
} Object;

typedef struct ChannelGroup {
    Object base;
    struct ChannelGroup *parent;
    int numDsps;
    float volume;
} ChannelGroup;

typedef struct {
    Object base;
    unsigned mode;
    int format, channels, bits;
    float frequency;
    unsigned length;        /* PCM frames */
    unsigned loopStart, loopEnd;
    unsigned char *data;    /* the samples as the file holds them */
    unsigned dataBytes;
} Sound;

typedef struct {
    Object base;
    int ints[DSP_INT_PARAMETERS];
} Dsp;

typedef struct {
    Object base;
    Sound *sound;
    ChannelGroup *group;
    int paused, stopped;
    double position;        /* PCM frames of the sound */
    float pitch;
    uint64_t delayStart, delayEnd;
    int stopAtDelayEnd;
    int numDsps;
} Channel;

struct System {
    Object base;
    int initialized;
    struct timespec started;
    uint64_t clock;         /* mixer frames since Init */
    ChannelGroup *master;
    int returns;            /* return DSPs made so far */
    Object *objects;
};

typedef struct { float x, y, z; } float3;

static void *make(System *sys, int kind, size_t size)
{
    Object *o = calloc(1, size);
    o->kind = kind;
    o->system = sys;
    o->next = sys->objects;
    sys->objects = o;
    return o;
}

#define HANDLE(type, name, value, k) type *name = (type *)(value); if (!name || name->base.kind != (k)) return ERR_INVALID_HANDLE
#define LIVE_CHANNEL(name, value) HANDLE(Channel, name, value, KIND_CHANNEL); if (name->stopped) return ERR_INVALID_HANDLE

int FMOD5_System_Create(System **system, unsigned headerVersion)
{
    (void)headerVersion;
    System *sys = calloc(1, sizeof *sys);
    sys->base.kind = KIND_SYSTEM;
    *system = sys;
    return OK;
}

int FMOD5_System_Init(System *system, int maxChannels, unsigned flags, void *extraDriverData)
{
    (void)flags; (void)extraDriverData;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (sys->initialized) return ERR_INITIALIZED;
    if (maxChannels < 0) return ERR_INVALID_PARAM;
    clock_gettime(CLOCK_MONOTONIC, &sys->started);
    sys->master = make(sys, KIND_GROUP, sizeof(ChannelGroup));
    sys->master->volume = 1;
    sys->initialized = 1;
    return OK;
}

int FMOD5_System_Release(System *system)
{
    HANDLE(System, sys, system, KIND_SYSTEM);
    for (Object *o = sys->objects, *next; o; o = next) {
        next = o->next;
        if (o->kind == KIND_SOUND) free(((Sound *)o)->data);
        free(o);
    }
    free(sys);
    return OK;
}

int FMOD5_System_GetSoftwareFormat(System *system, int *sampleRate, int *speakerMode, int *numRawSpeakers)
{
    HANDLE(System, sys, system, KIND_SYSTEM);
    *sampleRate = MIX_RATE;
    *speakerMode = SPEAKERMODE_STEREO;
    *numRawSpeakers = MIX_SPEAKERS;
    return OK;
}

/* Only the leading size field of FMOD_ADVANCEDSETTINGS is mapped (Ellatix.FmodApi.AdvancedSettings);
 * as the real library, reject a struct whose cbSize the caller did not set to its size. */
typedef struct { int cbSize; } AdvancedSettings;

int FMOD5_System_GetAdvancedSettings(System *system, AdvancedSettings *settings)
{
    HANDLE(System, sys, system, KIND_SYSTEM);
    return settings && settings->cbSize == (int)sizeof *settings ? OK : ERR_INVALID_PARAM;
}

int FMOD5_System_Set3DListenerAttributes(System *system, int listener, const float3 *pos, const float3 *vel,
                                         const float3 *forward, const float3 *up)
{
    (void)pos; (void)vel; (void)forward; (void)up;
    HANDLE(System, sys, system, KIND_SYSTEM);
    return listener == 0 ? OK : ERR_INVALID_PARAM;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Reads the format and the samples of a RIFF WAVE file. */
static int read_wav(const char *path, Sound *s)
{
    FILE *f = fopen(path, "rb");
    if (!f) return ERR_FILE_NOTFOUND;
    unsigned char header[12], chunk[8], fmt[16];
    int result = ERR_FORMAT, haveFormat = 0;
    unsigned audioFormat = 0;
    if (fread(header, 1, 12, f) != 12 || memcmp(header, "RIFF", 4) || memcmp(header + 8, "WAVE", 4)) goto done;
    while (fread(chunk, 1, 8, f) == 8) {
        uint32_t size = le32(chunk + 4);
        if (!memcmp(chunk, "fmt ", 4) && size >= 16) {
            if (fread(fmt, 1, 16, f) != 16) { result = ERR_FILE_BAD; goto done; }
            audioFormat = le16(fmt);
            s->channels = le16(fmt + 2);
            s->frequency = (float)le32(fmt + 4);
            s->bits = le16(fmt + 14);
            haveFormat = 1;
            size -= 16;
        } else if (!memcmp(chunk, "data", 4)) {
            if (!haveFormat || s->channels == 0 || s->bits % 8 || s->frequency <= 0) goto done;
            if (audioFormat == 1 && s->bits >= 8 && s->bits <= 32) s->format = FORMAT_PCM8 + s->bits / 8 - 1;
            else if (audioFormat == 3 && s->bits == 32) s->format = FORMAT_PCMFLOAT;
            else goto done;
            s->length = size / (uint32_t)(s->channels * s->bits / 8);
            s->data = malloc(size ? size : 1);
            s->dataBytes = (unsigned)fread(s->data, 1, size, f);
            result = s->dataBytes == size ? OK : ERR_FILE_BAD;
            if (result != OK) { free(s->data); s->data = NULL; }
            goto done;
        }
        if (fseek(f, size + (size & 1), SEEK_CUR)) break;
    }
done:
    fclose(f);
    return result;
}

int FMOD5_System_CreateSound(System *system, const char *nameOrData, unsigned mode, const void *exInfo, Sound **sound)
{
    (void)exInfo;
    *sound = NULL;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    if (!nameOrData) return ERR_INVALID_PARAM;
    Sound loaded = { 0 };
    int result = read_wav(nameOrData, &loaded);
    if (result != OK) return result;
    Sound *s = make(sys, KIND_SOUND, sizeof *s);
    loaded.base = s->base;
    *s = loaded;
    s->mode = mode;
    s->loopStart = 0;
    s->loopEnd = s->length ? s->length - 1 : 0;
    *sound = s;
    return OK;
}

int FMOD5_System_CreateChannelGroup(System *system, const char *name, ChannelGroup **group)
{
    (void)name;
    *group = NULL;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    ChannelGroup *g = make(sys, KIND_GROUP, sizeof *g);
    g->parent = sys->master;
    g->volume = 1;
    *group = g;
    return OK;
}

int FMOD5_System_GetMasterChannelGroup(System *system, ChannelGroup **group)
{
    *group = NULL;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    *group = sys->master;
    return OK;
}

int FMOD5_System_CreateSoundGroup(System *system, const char *name, Object **soundGroup)
{
    (void)name;
    *soundGroup = NULL;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    *soundGroup = make(sys, KIND_SOUNDGROUP, sizeof(Object));
    return OK;
}

int FMOD5_System_CreateDSPByType(System *system, int type, Object **dsp)
{
    *dsp = NULL;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    if (type <= 0 || type >= DSP_TYPE_MAX) return ERR_INVALID_PARAM;
    Dsp *d = make(sys, KIND_DSP, sizeof *d);
    if (type == DSP_TYPE_RETURN) d->ints[0] = sys->returns++;
    *dsp = &d->base;
    return OK;
}

int FMOD5_System_PlaySound(System *system, Sound *sound, ChannelGroup *group, int paused, Channel **channel)
{
    *channel = NULL;
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    HANDLE(Sound, s, sound, KIND_SOUND);
    if (group && group->base.kind != KIND_GROUP) return ERR_INVALID_HANDLE;
    Channel *c = make(sys, KIND_CHANNEL, sizeof *c);
    c->sound = s;
    c->group = group ? group : sys->master;
    c->paused = paused != 0;
    c->pitch = 1.0f;
    c->delayStart = sys->clock;
    *channel = c;
    return OK;
}

/* Moves a playing channel on by the given mixer frames: loops, or ends past the sound's end. */
static void advance(Channel *c, uint64_t frames)
{
    Sound *s = c->sound;
    c->position += (double)frames * s->frequency / MIX_RATE * c->pitch;
    int looping = (s->mode & MODE_LOOP_NORMAL) && !(s->mode & MODE_LOOP_OFF);
    unsigned loopEnd = s->loopEnd < s->length ? s->loopEnd : s->length - 1;
    if (looping && s->length && loopEnd > s->loopStart) {
        if (c->position > loopEnd)
            c->position = s->loopStart + fmod(c->position - s->loopStart, (double)(loopEnd - s->loopStart + 1));
    } else if (c->position >= s->length) {
        c->stopped = 1;
    }
}

int FMOD5_System_Update(System *system)
{
    HANDLE(System, sys, system, KIND_SYSTEM);
    if (!sys->initialized) return ERR_UNINITIALIZED;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    double seconds = (double)(now.tv_sec - sys->started.tv_sec) + (now.tv_nsec - sys->started.tv_nsec) / 1e9;
    uint64_t previous = sys->clock, clock = (uint64_t)(seconds * MIX_RATE);
    for (Object *o = sys->objects; o; o = o->next) {
        if (o->kind != KIND_CHANNEL) continue;
        Channel *c = (Channel *)o;
        if (c->stopped) continue;
        uint64_t from = previous > c->delayStart ? previous : c->delayStart;
        uint64_t to = c->delayEnd && c->delayEnd < clock ? c->delayEnd : clock;
        if (!c->paused && to > from) advance(c, to - from);
        if (!c->stopped && c->delayEnd && clock >= c->delayEnd) {
            if (c->stopAtDelayEnd) c->stopped = 1; else c->paused = 1;
            c->delayEnd = 0;
        }
    }
    sys->clock = clock;
    return OK;
}

/* Sound */

static int to_pcm(const Sound *s, unsigned value, unsigned unit, unsigned *pcm)
{
    switch (unit) {
    case TIMEUNIT_PCM: *pcm = value; return OK;
    case TIMEUNIT_MS: *pcm = (unsigned)((double)value * s->frequency / 1000.0); return OK;
    case TIMEUNIT_PCMBYTES: *pcm = value / (unsigned)(s->channels * s->bits / 8); return OK;
    default: return ERR_INVALID_PARAM;
    }
}

int FMOD5_Sound_GetLength(Sound *sound, unsigned *length, unsigned unit)
{
    *length = 0;
    HANDLE(Sound, s, sound, KIND_SOUND);
    switch (unit) {
    case TIMEUNIT_PCM: *length = s->length; return OK;
    case TIMEUNIT_MS: *length = (unsigned)((double)s->length * 1000.0 / s->frequency); return OK;
    case TIMEUNIT_PCMBYTES: *length = s->length * (unsigned)(s->channels * s->bits / 8); return OK;
    default: return ERR_INVALID_PARAM;
    }
}

int FMOD5_Sound_GetDefaults(Sound *sound, float *frequency, int *priority)
{
    HANDLE(Sound, s, sound, KIND_SOUND);
    *frequency = s->frequency;
    *priority = 128;
    return OK;
}

int FMOD5_Sound_GetFormat(Sound *sound, int *type, int *format, int *channels, int *bits)
{
    HANDLE(Sound, s, sound, KIND_SOUND);
    *type = SOUND_TYPE_WAV;
    *format = s->format;
    *channels = s->channels;
    *bits = s->bits;
    return OK;
}

int FMOD5_Sound_SetLoopPoints(Sound *sound, unsigned loopStart, unsigned startUnit, unsigned loopEnd, unsigned endUnit)
{
    HANDLE(Sound, s, sound, KIND_SOUND);
    unsigned start, end;
    if (to_pcm(s, loopStart, startUnit, &start) != OK || to_pcm(s, loopEnd, endUnit, &end) != OK || start >= end)
        return ERR_INVALID_PARAM;
    s->loopStart = start;
    s->loopEnd = end;
    return OK;
}

int FMOD5_Sound_SetSoundGroup(Sound *sound, Object *soundGroup)
{
    HANDLE(Sound, s, sound, KIND_SOUND);
    return soundGroup && soundGroup->kind == KIND_SOUNDGROUP ? OK : ERR_INVALID_HANDLE;
}

/* Hands out the samples from the byte offset on; they never wrap, so the second part is empty. */
int FMOD5_Sound_Lock(Sound *sound, unsigned offset, unsigned length, void **ptr1, void **ptr2, unsigned *len1, unsigned *len2)
{
    *ptr1 = *ptr2 = NULL;
    *len1 = *len2 = 0;
    HANDLE(Sound, s, sound, KIND_SOUND);
    if (offset >= s->dataBytes) return ERR_INVALID_PARAM;
    *ptr1 = s->data + offset;
    *len1 = length < s->dataBytes - offset ? length : s->dataBytes - offset;
    return OK;
}

int FMOD5_Sound_Unlock(Sound *sound, void *ptr1, void *ptr2, unsigned len1, unsigned len2)
{
    (void)ptr2; (void)len1; (void)len2;
    HANDLE(Sound, s, sound, KIND_SOUND);
    return ptr1 == NULL || ((unsigned char *)ptr1 >= s->data && (unsigned char *)ptr1 < s->data + s->dataBytes)
        ? OK : ERR_INVALID_PARAM;
}

/* Frees the samples; the object itself goes with its system, its handle no longer valid. */
int FMOD5_Sound_Release(Sound *sound)
{
    HANDLE(Sound, s, sound, KIND_SOUND);
    free(s->data);
    s->data = NULL;
    s->dataBytes = 0;
    s->base.kind = 0;
    return OK;
}

/* Sound group */

int FMOD5_SoundGroup_SetMaxAudible(Object *soundGroup, int maxAudible)
{
    if (!soundGroup || soundGroup->kind != KIND_SOUNDGROUP) return ERR_INVALID_HANDLE;
    return maxAudible >= -1 ? OK : ERR_INVALID_PARAM;
}

int FMOD5_SoundGroup_SetMaxAudibleBehavior(Object *soundGroup, int behavior)
{
    if (!soundGroup || soundGroup->kind != KIND_SOUNDGROUP) return ERR_INVALID_HANDLE;
    return behavior >= 0 && behavior < 3 ? OK : ERR_INVALID_PARAM;
}

int FMOD5_SoundGroup_SetMuteFadeSpeed(Object *soundGroup, float speed)
{
    (void)speed;
    if (!soundGroup || soundGroup->kind != KIND_SOUNDGROUP) return ERR_INVALID_HANDLE;
    return OK;
}

/* DSP */

static int dsp_parameter(Object *dsp, int index)
{
    if (!dsp || dsp->kind != KIND_DSP) return ERR_INVALID_HANDLE;
    return index >= 0 ? OK : ERR_INVALID_PARAM;
}

int FMOD5_DSP_SetParameterFloat(Object *dsp, int index, float value) { (void)value; return dsp_parameter(dsp, index); }
int FMOD5_DSP_SetParameterBool(Object *dsp, int index, int value) { (void)value; return dsp_parameter(dsp, index); }

int FMOD5_DSP_SetParameterData(Object *dsp, int index, const void *data, unsigned length)
{
    int result = dsp_parameter(dsp, index);
    if (result != OK) return result;
    return data || !length ? OK : ERR_INVALID_PARAM;
}

int FMOD5_DSP_SetParameterInt(Object *dsp, int index, int value)
{
    int result = dsp_parameter(dsp, index);
    if (result != OK) return result;
    if (index < DSP_INT_PARAMETERS) ((Dsp *)dsp)->ints[index] = value;
    return OK;
}

int FMOD5_DSP_GetParameterInt(Object *dsp, int index, int *value, char *valueString, int valueStringLength)
{
    *value = 0;
    int result = dsp_parameter(dsp, index);
    if (result != OK) return result;
    if (index >= DSP_INT_PARAMETERS) return ERR_INVALID_PARAM;
    *value = ((Dsp *)dsp)->ints[index];
    if (valueString && valueStringLength > 0) snprintf(valueString, (size_t)valueStringLength, "%d", *value);
    return OK;
}

static int add_dsp(int *numDsps, int index, Object *dsp)
{
    if (!dsp || dsp->kind != KIND_DSP) return ERR_INVALID_HANDLE;
    if (index < 0 || index > *numDsps) return ERR_INVALID_PARAM;
    ++*numDsps;
    return OK;
}

/* Channel group */

int FMOD5_ChannelGroup_SetVolume(ChannelGroup *group, float volume)
{
    HANDLE(ChannelGroup, g, group, KIND_GROUP);
    g->volume = volume;
    return OK;
}

int FMOD5_ChannelGroup_GetVolume(ChannelGroup *group, float *volume)
{
    *volume = 0;
    HANDLE(ChannelGroup, g, group, KIND_GROUP);
    *volume = g->volume;
    return OK;
}

int FMOD5_ChannelGroup_AddGroup(ChannelGroup *group, ChannelGroup *child, int propagateDspClock, Object **connection)
{
    (void)propagateDspClock;
    *connection = NULL;
    HANDLE(ChannelGroup, parent, group, KIND_GROUP);
    HANDLE(ChannelGroup, c, child, KIND_GROUP);
    for (ChannelGroup *up = parent; up; up = up->parent)
        if (up == c) return ERR_INVALID_PARAM;
    c->parent = parent;
    *connection = make(parent->base.system, KIND_CONNECTION, sizeof(Object));
    return OK;
}

int FMOD5_ChannelGroup_GetNumDSPs(ChannelGroup *group, int *numDsps)
{
    *numDsps = 0;
    HANDLE(ChannelGroup, g, group, KIND_GROUP);
    *numDsps = g->numDsps;
    return OK;
}

int FMOD5_ChannelGroup_AddDSP(ChannelGroup *group, int index, Object *dsp)
{
    HANDLE(ChannelGroup, g, group, KIND_GROUP);
    return add_dsp(&g->numDsps, index, dsp);
}

int FMOD5_ChannelGroup_GetDSPClock(ChannelGroup *group, unsigned long long *dspClock, unsigned long long *parentClock)
{
    *dspClock = *parentClock = 0;
    HANDLE(ChannelGroup, g, group, KIND_GROUP);
    *dspClock = *parentClock = g->base.system->clock;
    return OK;
}

/* Channel */

int FMOD5_Channel_IsPlaying(Channel *channel, int *isPlaying)
{
    *isPlaying = 0;
    LIVE_CHANNEL(c, channel);
    *isPlaying = 1;
    return OK;
}

int FMOD5_Channel_IsVirtual(Channel *channel, int *isVirtual)
{
    *isVirtual = 0;
    LIVE_CHANNEL(c, channel);
    return OK;
}

int FMOD5_Channel_GetPaused(Channel *channel, int *paused)
{
    *paused = 0;
    LIVE_CHANNEL(c, channel);
    *paused = c->paused;
    return OK;
}

int FMOD5_Channel_SetPaused(Channel *channel, int paused)
{
    LIVE_CHANNEL(c, channel);
    c->paused = paused != 0;
    return OK;
}

int FMOD5_Channel_Stop(Channel *channel)
{
    LIVE_CHANNEL(c, channel);
    c->stopped = 1;
    return OK;
}

int FMOD5_Channel_SetPitch(Channel *channel, float pitch)
{
    LIVE_CHANNEL(c, channel);
    if (pitch < 0 || isnan(pitch)) return ERR_INVALID_PARAM;
    c->pitch = pitch;
    return OK;
}

int FMOD5_Channel_SetPosition(Channel *channel, unsigned position, unsigned unit)
{
    LIVE_CHANNEL(c, channel);
    unsigned pcm;
    if (to_pcm(c->sound, position, unit, &pcm) != OK) return ERR_INVALID_PARAM;
    c->position = pcm;
    return OK;
}

int FMOD5_Channel_SetDelay(Channel *channel, unsigned long long dspClockStart, unsigned long long dspClockEnd, int stopChannels)
{
    LIVE_CHANNEL(c, channel);
    c->delayStart = dspClockStart;
    c->delayEnd = dspClockEnd;
    c->stopAtDelayEnd = stopChannels != 0;
    return OK;
}

int FMOD5_Channel_GetDSPClock(Channel *channel, unsigned long long *dspClock, unsigned long long *parentClock)
{
    *dspClock = *parentClock = 0;
    LIVE_CHANNEL(c, channel);
    *dspClock = *parentClock = c->base.system->clock;
    return OK;
}

int FMOD5_Channel_GetNumDSPs(Channel *channel, int *numDsps)
{
    *numDsps = 0;
    LIVE_CHANNEL(c, channel);
    *numDsps = c->numDsps;
    return OK;
}

int FMOD5_Channel_AddDSP(Channel *channel, int index, Object *dsp)
{
    LIVE_CHANNEL(c, channel);
    return add_dsp(&c->numDsps, index, dsp);
}

#define CHANNEL_SETTER(name, ...) \
    int FMOD5_Channel_##name(Channel *channel, __VA_ARGS__) { LIVE_CHANNEL(c, channel); return OK; }

CHANNEL_SETTER(SetVolume, float volume)
CHANNEL_SETTER(Set3DAttributes, const float3 *pos, const float3 *vel)
CHANNEL_SETTER(Set3DMinMaxDistance, float minDistance, float maxDistance)
CHANNEL_SETTER(Set3DLevel, float level)
CHANNEL_SETTER(SetPriority, int priority)
CHANNEL_SETTER(AddFadePoint, unsigned long long dspClock, float volume)
