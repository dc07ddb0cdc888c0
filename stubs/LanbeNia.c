/* Stand-in for the native LanbeNia plugin: it reads a movie's facts with libavformat and keeps each media's playback
   state, events and texture handles. It decodes, draws and plays nothing, so it drops and queues no frames. */
#include <libavformat/avformat.h>
#include <math.h>
#include <string.h>
#include <time.h>

enum { Closed, PreloadingToMemory, Opening, Error, Paused, Playing, Stopped };
enum { OpenInputError = 2, FindCodecError, NoStreamsError, OtherFFmpegError };
enum { RGB = 1, Alpha = 5, YUV420P };
enum { EventOpened, EventOpenFailed, EventClosed };

typedef struct {
    int width, height, frames, audio, format;
    float duration;
    double framerate;
} Info;

typedef struct {
    Info info;
    int state, loops, start, end, loopsDone, framedrop, uploaded, events[8], errors[8], head, tail;
    float speed;
    double position, clock;
    void *texture;
} Media;

static Media medias[1024];
static int mediaCount;
static int audioParams[4];

static double Now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void Push(Media *m, int event, int error)
{
    m->events[m->tail % 8] = event;
    m->errors[m->tail++ % 8] = error;
}

static int FirstFrame(Media *m) { return m->start < 0 ? 0 : m->start; }
static int LastFrame(Media *m) { return m->end < 0 ? m->info.frames - 1 : m->end; }

static int Kind(AVCodecParameters *p)
{
    static const int yuv[] = { AV_PIX_FMT_YUV420P, AV_PIX_FMT_YUV420P10LE, AV_PIX_FMT_YUV422P10LE, AV_PIX_FMT_YUV420P12LE,
        AV_PIX_FMT_YUV444P12LE, AV_PIX_FMT_YUV444P16LE, AV_PIX_FMT_YUVA444P10LE, AV_PIX_FMT_YUVA444P16LE };
    const char *hap = "15YMA", *k = strchr(hap, p->codec_tag >> 24);
    if ((p->codec_tag & 0xffffff) == MKTAG('H', 'a', 'p', 0) && k && *k)
        return RGB + (k - hap);
    for (int i = 0; i < 8; i++)
        if (p->format == yuv[i])
            return YUV420P + i;
    return 0;
}

void Initialize(void) { av_log_set_level(AV_LOG_QUIET); }
void VVVVPluginLoad(int deviceType, void *interfaces) { }

int CreateMedia(void)
{
    Media *m = &medias[__sync_fetch_and_add(&mediaCount, 1) % 1024];
    memset(m, 0, sizeof *m);
    m->speed = 1;
    m->start = m->end = -1;
    return m - medias;
}

void Open(int id, const char *path, int syncMode, int videoFrameQueueMemoryLimitMb, int packetQueuesMemoryLimitMb,
    int deviceType, void *device, int recreateTextures, int preloadToMemory, int openWithAudio, int playOnOpen)
{
    Media *m = &medias[id];
    AVFormatContext *f = NULL;
    m->state = preloadToMemory ? PreloadingToMemory : Opening;
    int error = avformat_open_input(&f, path, NULL, NULL) ? OpenInputError : avformat_find_stream_info(f, NULL) < 0 ? OtherFFmpegError : 0;
    int video = error ? -1 : av_find_best_stream(f, AVMEDIA_TYPE_VIDEO, -1, -1, NULL, 0);
    if (!error && video < 0)
        error = NoStreamsError;
    if (!error) {
        AVStream *s = f->streams[video];
        m->info = (Info) { s->codecpar->width, s->codecpar->height, s->nb_frames,
            openWithAudio && av_find_best_stream(f, AVMEDIA_TYPE_AUDIO, -1, -1, NULL, 0) >= 0, Kind(s->codecpar),
            f->duration / (float)AV_TIME_BASE, av_q2d(s->avg_frame_rate) };
        if (!m->info.format)
            error = FindCodecError;
    }
    avformat_close_input(&f);
    m->state = error ? Error : playOnOpen ? Playing : Paused;
    m->clock = Now();
    Push(m, error ? EventOpenFailed : EventOpened, error);
}

void Close(int id)
{
    Media *m = &medias[id];
    m->state = Closed;
    m->position = m->loopsDone = m->uploaded = 0;
    Push(m, EventClosed, 0);
}

void Update(int id)
{
    Media *m = &medias[id];
    double now = Now(), first = FirstFrame(m), end = LastFrame(m) + 1;
    if (m->state < Paused)
        return;
    if (m->position < first || m->position >= end)
        m->position = m->position < first ? first : end - 1;
    if (m->state == Playing)
        m->position += (now - m->clock) * m->speed * m->info.framerate;
    m->clock = now;
    if (m->position >= first && m->position < end)
        return;
    if (m->loops < 0 || m->loopsDone + 1 < m->loops) {
        m->loopsDone++;
        m->position = first + fmod(m->position - first + end - first, end - first);
    } else {
        m->position = m->speed < 0 ? first : end - 1;
        m->state = Stopped;
    }
}

int PollEvent(int id, int *event, int *error)
{
    Media *m = &medias[id];
    if (m->head == m->tail)
        return 0;
    *event = m->events[m->head % 8];
    *error = m->errors[m->head++ % 8];
    return 1;
}

void Play(int id)
{
    Media *m = &medias[id];
    if (m->state == Stopped)
        m->position = FirstFrame(m), m->loopsDone = 0;
    if (m->state >= Paused && m->state != Playing)
        m->state = Playing, m->clock = Now();
}

void Pause(int id)
{
    if (medias[id].state >= Paused)
        medias[id].state = Paused;
}

void SeekToFrame(int id, int frame)
{
    Media *m = &medias[id];
    m->position = frame;
    if (m->state == Stopped)
        m->state = Paused;
}

#define GET(type, name, value) type name(int id) { Media *m = &medias[id]; return value; }
#define PROPERTY(type, name, field) GET(type, Get##name, m->field) void Set##name(int id, type value) { medias[id].field = value; }
PROPERTY(float, PlaybackSpeed, speed)
PROPERTY(int, Loops, loops)
PROPERTY(int, StartFrame, start)
PROPERTY(int, EndFrame, end)
PROPERTY(int, FramedropEnabled, framedrop)
GET(int, GetState, m->state)
GET(float, GetCurrentTime, m->info.framerate ? m->position / m->info.framerate : 0)
GET(int, GetVideoCurrentFrame, (int)m->position)
GET(int, GetLoopsSinceStart, m->loopsDone)
GET(Info, GetMediaInfo, m->info)

void GetFramedropCount(int id, int *early, int *late) { *early = *late = 0; }

void DebugGetFrameQueueParams(int id, int *remainingCount, int *decodeIndex, int *displayIndex, int *maxDisplayIndex)
{
    *remainingCount = 0;
    *decodeIndex = *displayIndex = (int)medias[id].position;
    *maxDisplayIndex = LastFrame(&medias[id]);
}

void UpdateDisplayedFrameIndex(int id) { medias[id].uploaded = medias[id].state >= Paused; }

void *GetTexture(int id, int *dxgiFormat)
{
    Media *m = &medias[id];
    int format = m->info.format;
    *dxgiFormat = format == RGB ? 71 : format == Alpha ? 80 : format == YUV420P ? 61 : format > YUV420P ? 56 : 77;
    return m->uploaded ? &m->texture : NULL;
}

void SetConversionTarget(int id, int pixelFormat, void *texture) { }

void SetAudioParams(int sampleFormat, int sampleRate, int bufferSize, int channels)
{
    audioParams[0] = sampleFormat, audioParams[1] = sampleRate, audioParams[2] = bufferSize, audioParams[3] = channels;
}

void GetAudioParams(int *params) { memcpy(params, audioParams, sizeof audioParams); }
