/*
 * Stand-in for the sound device: the winmm.dll (waveIn, waveOut) and msacm32.dll (ACM) functions
 * that NAudio 1.10 calls for WaveIn, WaveOut and Mp3FileReader. Mono loads this library in their
 * place through NAudio.dll.config.
 *  - waveIn delivers 16-bit PCM from the WAV file named by STUB_MIC_WAV (looped), or a 440 Hz tone
 *    without it, one queued buffer at a time at the real rate, through NAudio's callback (WIM_DATA).
 *  - waveOut takes written buffers at their play rate, appends their PCM to the file named by
 *    STUB_SPEAKER_PCM (if set) and reports each one done (WOM_DONE).
 *  - ACM decodes MP3 frames to 16-bit PCM with libmpg123.
 * A real device's threads don't keep the program alive: once Mono shuts down (asked through the
 * mono executable's export, found with dlsym), no callback is made and the device threads end.
 */
#include <dlfcn.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <mpg123.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_INVALHANDLE 5
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10
#define WOM_DONE 0x3BD
#define WIM_DATA 0x3C0
#define ACM_STREAMCONVERTF_START 0x10
#define MAX_QUEUE 64

typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    intptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    intptr_t reserved;
} WAVEHDR;

typedef void (*WaveCallback)(void *handle, uint32_t message, intptr_t instance, WAVEHDR *header, intptr_t reserved);

/* one opened device, in or out */
typedef struct
{
    WAVEFORMATEX format;
    WaveCallback callback;
    intptr_t instance;
    WAVEHDR *queue[MAX_QUEUE];
    int nQueued;
    int bRunning;
    int bPaused;
    int bThread;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    /* waveIn source */
    int16_t *wav;
    size_t nWavFrames;
    int nWavChannels;
    uint32_t nWavRate;
    double fPosition;
    /* waveOut sink */
    FILE *speaker;
} Device;

static Device *NewDevice(const WAVEFORMATEX *format, WaveCallback callback, intptr_t instance)
{
    Device *d = calloc(1, sizeof(Device));
    d->format = *format;
    d->callback = callback;
    d->instance = instance;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    return d;
}

static void Enqueue(Device *d, WAVEHDR *h)
{
    pthread_mutex_lock(&d->lock);
    if (d->nQueued < MAX_QUEUE)
    {
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        d->queue[d->nQueued++] = h;
    }
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
}

/* Mono (found with dlsym) is shutting down: a device calls back no more and its threads end */
static int ShuttingDown(void)
{
    int (*isShuttingDown)(void) = dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
    return isShuttingDown != NULL && isShuttingDown();
}

/* waits until a buffer is queued and the device runs; NULL once it stops or Mono shuts down */
static WAVEHDR *Dequeue(Device *d)
{
    WAVEHDR *h = NULL;
    pthread_mutex_lock(&d->lock);
    while (d->bRunning && (d->nQueued == 0 || d->bPaused) && !ShuttingDown())
    {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += 1;
        pthread_cond_timedwait(&d->wake, &d->lock, &until);
    }
    if (d->bRunning && !ShuttingDown())
    {
        h = d->queue[0];
        memmove(d->queue, d->queue + 1, --d->nQueued * sizeof(WAVEHDR *));
    }
    pthread_mutex_unlock(&d->lock);
    return h;
}

/* sleeps until the given time, then moves it on by the buffer's play time */
static void Pace(struct timespec *next, uint32_t nBytes, const WAVEFORMATEX *format)
{
    long long ns = (long long)nBytes * 1000000000LL / (format->nAvgBytesPerSec ? format->nAvgBytesPerSec : 1);
    next->tv_sec += (next->tv_nsec + ns) / 1000000000LL;
    next->tv_nsec = (next->tv_nsec + ns) % 1000000000LL;
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, next, NULL);
}

static void Finish(Device *d, void *handle, WAVEHDR *h, uint32_t message)
{
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    if (!ShuttingDown())
        d->callback(handle, message, d->instance, h, 0);
}

static void StopThread(Device *d)
{
    pthread_mutex_lock(&d->lock);
    d->bRunning = 0;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    if (d->bThread)
    {
        if (pthread_equal(pthread_self(), d->thread))
            pthread_detach(d->thread);
        else
            pthread_join(d->thread, NULL);
        d->bThread = 0;
    }
}

/* ---- waveIn ---- */

static void LoadWav(Device *d, const char *strPath)
{
    FILE *f = fopen(strPath, "rb");
    if (f == NULL)
        return;
    char id[4];
    uint32_t nSize;
    uint16_t fmt[8];
    fseek(f, 12, SEEK_SET);
    while (fread(id, 1, 4, f) == 4 && fread(&nSize, 4, 1, f) == 1)
    {
        if (memcmp(id, "fmt ", 4) == 0 && nSize >= 16 && fread(fmt, 1, 16, f) == 16)
        {
            d->nWavChannels = fmt[1];
            d->nWavRate = fmt[2] | ((uint32_t)fmt[3] << 16);
            fseek(f, nSize - 16 + (nSize & 1), SEEK_CUR);
        }
        else if (memcmp(id, "data", 4) == 0 && d->nWavChannels > 0)
        {
            d->wav = malloc(nSize);
            d->nWavFrames = fread(d->wav, 1, nSize, f) / (2 * d->nWavChannels);
            break;
        }
        else
            fseek(f, nSize + (nSize & 1), SEEK_CUR);
    }
    fclose(f);
}

/* fills a buffer with the next samples of the WAV (nearest sample at the device rate) or the tone */
static void Record(Device *d, WAVEHDR *h)
{
    int nChannels = d->format.nChannels;
    int16_t *out = (int16_t *)h->lpData;
    size_t nFrames = h->dwBufferLength / (2 * nChannels);
    for (size_t i = 0; i < nFrames; i++)
    {
        for (int c = 0; c < nChannels; c++)
        {
            int16_t nSample;
            if (d->wav != NULL && d->nWavFrames > 0)
                nSample = d->wav[(size_t)d->fPosition * d->nWavChannels + (c < d->nWavChannels ? c : 0)];
            else
                nSample = (int16_t)(8000 * sin(2 * M_PI * 440 * d->fPosition / d->format.nSamplesPerSec));
            out[i * nChannels + c] = nSample;
        }
        if (d->wav != NULL && d->nWavFrames > 0)
            d->fPosition = fmod(d->fPosition + (double)d->nWavRate / d->format.nSamplesPerSec, d->nWavFrames);
        else
            d->fPosition += 1;
    }
    h->dwBytesRecorded = nFrames * 2 * nChannels;
}

static void *RecordThread(void *arg)
{
    Device *d = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    WAVEHDR *h;
    while ((h = Dequeue(d)) != NULL)
    {
        Pace(&next, h->dwBufferLength, &d->format);
        Record(d, h);
        Finish(d, d, h, WIM_DATA);
    }
    return NULL;
}

int waveInOpen(void **phWaveIn, intptr_t uDeviceID, WAVEFORMATEX *format, WaveCallback callback, intptr_t instance, int flags)
{
    Device *d = NewDevice(format, callback, instance);
    const char *strWav = getenv("STUB_MIC_WAV");
    if (strWav != NULL && *strWav)
        LoadWav(d, strWav);
    *phWaveIn = d;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInAddBuffer(Device *d, WAVEHDR *h, int size)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    Enqueue(d, h);
    return MMSYSERR_NOERROR;
}

int waveInStart(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    if (!d->bThread)
    {
        d->bRunning = 1;
        d->bThread = pthread_create(&d->thread, NULL, RecordThread, d) == 0;
    }
    return MMSYSERR_NOERROR;
}

int waveInStop(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    StopThread(d);
    return MMSYSERR_NOERROR;
}

int waveInReset(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    StopThread(d);
    d->nQueued = 0;
    return MMSYSERR_NOERROR;
}

int waveInClose(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    StopThread(d);
    free(d->wav);
    free(d);
    return MMSYSERR_NOERROR;
}

/* ---- waveOut ---- */

static void *PlayThread(void *arg)
{
    Device *d = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    WAVEHDR *h;
    while ((h = Dequeue(d)) != NULL)
    {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (now.tv_sec > next.tv_sec || (now.tv_sec == next.tv_sec && now.tv_nsec > next.tv_nsec))
            next = now;
        Pace(&next, h->dwBufferLength, &d->format);
        if (d->speaker != NULL)
        {
            fwrite(h->lpData, 1, h->dwBufferLength, d->speaker);
            fflush(d->speaker);
        }
        Finish(d, d, h, WOM_DONE);
    }
    return NULL;
}

int waveOutOpen(void **phWaveOut, intptr_t uDeviceID, WAVEFORMATEX *format, WaveCallback callback, intptr_t instance, int flags)
{
    Device *d = NewDevice(format, callback, instance);
    const char *strSpeaker = getenv("STUB_SPEAKER_PCM");
    if (strSpeaker != NULL && *strSpeaker)
        d->speaker = fopen(strSpeaker, "ab");
    d->bRunning = 1;
    d->bThread = pthread_create(&d->thread, NULL, PlayThread, d) == 0;
    *phWaveOut = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Device *d, WAVEHDR *h, int size)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    Enqueue(d, h);
    return MMSYSERR_NOERROR;
}

int waveOutPause(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->bPaused = 1;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutRestart(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    d->bPaused = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* returns every queued buffer as done */
int waveOutReset(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    WAVEHDR *pending[MAX_QUEUE];
    pthread_mutex_lock(&d->lock);
    int n = d->nQueued;
    memcpy(pending, d->queue, n * sizeof(WAVEHDR *));
    d->nQueued = 0;
    d->bPaused = 0;
    pthread_mutex_unlock(&d->lock);
    for (int i = 0; i < n; i++)
        Finish(d, d, pending[i], WOM_DONE);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Device *d)
{
    if (d == NULL)
        return MMSYSERR_INVALHANDLE;
    StopThread(d);
    if (d->speaker != NULL)
        fclose(d->speaker);
    free(d);
    return MMSYSERR_NOERROR;
}

/* ---- ACM: MP3 to PCM ---- */

typedef struct
{
    uint32_t cbStruct;
    uint32_t fdwStatus;
    intptr_t dwUser;
    uint8_t *pbSrc;
    uint32_t cbSrcLength;
    uint32_t cbSrcLengthUsed;
    intptr_t dwSrcUser;
    uint8_t *pbDst;
    uint32_t cbDstLength;
    uint32_t cbDstLengthUsed;
    intptr_t dwDstUser;
} ACMSTREAMHEADER;

typedef struct
{
    WAVEFORMATEX source;
    WAVEFORMATEX dest;
    mpg123_handle *decoder;
} AcmStream;

/* the PCM format for an MP3 format: same rate and channels, 16 bits */
int acmFormatSuggest(void *hDriver, WAVEFORMATEX *source, WAVEFORMATEX *dest, int nDestSize, int flags)
{
    dest->wFormatTag = 1;
    dest->nChannels = source->nChannels;
    dest->nSamplesPerSec = source->nSamplesPerSec;
    dest->wBitsPerSample = 16;
    dest->nBlockAlign = 2 * source->nChannels;
    dest->nAvgBytesPerSec = dest->nBlockAlign * source->nSamplesPerSec;
    dest->cbSize = 0;
    return MMSYSERR_NOERROR;
}

static mpg123_handle *NewDecoder(const WAVEFORMATEX *dest)
{
    mpg123_handle *mh = mpg123_new(NULL, NULL);
    mpg123_param(mh, MPG123_ADD_FLAGS, MPG123_QUIET, 0);
    mpg123_format_none(mh);
    mpg123_format(mh, dest->nSamplesPerSec, dest->nChannels == 1 ? MPG123_MONO : MPG123_STEREO, MPG123_ENC_SIGNED_16);
    mpg123_open_feed(mh);
    return mh;
}

int acmStreamOpen(void **phStream, void *hDriver, WAVEFORMATEX *source, WAVEFORMATEX *dest, void *filter, intptr_t callback, intptr_t instance, int flags)
{
    if (source->wFormatTag != 0x55 || dest->wFormatTag != 1)
        return MMSYSERR_ERROR;
    mpg123_init();
    AcmStream *s = calloc(1, sizeof(AcmStream));
    s->source = *source;
    s->dest = *dest;
    s->decoder = NewDecoder(dest);
    *phStream = s;
    return MMSYSERR_NOERROR;
}

/* room for the PCM of the given MP3 bytes, with a frame of latency in the decoder */
int acmStreamSize(AcmStream *s, int nInput, int *pnOutput, int flags)
{
    uint32_t nSourceRate = s->source.nAvgBytesPerSec ? s->source.nAvgBytesPerSec : 1;
    *pnOutput = (int)((int64_t)nInput * s->dest.nAvgBytesPerSec / nSourceRate) * 2 + 4 * 1152 * s->dest.nBlockAlign;
    return MMSYSERR_NOERROR;
}

int acmStreamPrepareHeader(AcmStream *s, ACMSTREAMHEADER *h, int flags)
{
    return MMSYSERR_NOERROR;
}

int acmStreamUnprepareHeader(AcmStream *s, ACMSTREAMHEADER *h, int flags)
{
    return MMSYSERR_NOERROR;
}

int acmStreamConvert(AcmStream *s, ACMSTREAMHEADER *h, int flags)
{
    if (flags & ACM_STREAMCONVERTF_START)
    {
        // a new start (or a seek): the decoder forgets what it was fed
        mpg123_delete(s->decoder);
        s->decoder = NewDecoder(&s->dest);
    }
    size_t nDone = 0, nTotal = 0;
    int nResult = mpg123_decode(s->decoder, h->pbSrc, h->cbSrcLength, h->pbDst, h->cbDstLength, &nDone);
    nTotal += nDone;
    while ((nResult == MPG123_OK || nResult == MPG123_NEW_FORMAT) && nTotal < h->cbDstLength)
    {
        nResult = mpg123_decode(s->decoder, NULL, 0, h->pbDst + nTotal, h->cbDstLength - nTotal, &nDone);
        nTotal += nDone;
    }
    h->cbSrcLengthUsed = h->cbSrcLength;
    h->cbDstLengthUsed = nTotal;
    return nResult == MPG123_ERR ? MMSYSERR_ERROR : MMSYSERR_NOERROR;
}

int acmStreamClose(AcmStream *s, int flags)
{
    mpg123_delete(s->decoder);
    free(s);
    return MMSYSERR_NOERROR;
}
