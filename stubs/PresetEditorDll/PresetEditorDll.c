/*
 * Stand-in for PresetEditorDll.dll, the audio engine and sound device behind the Preset Editor's
 * AudioFileProcessor. It keeps presets for real (files <name>.omn in the presets folder that the
 * File Processor and the Folder Bot list), reads WAV durations from the file header and plays a
 * range in time only: no sound is made, no processing is done, every meter stays at rest and the
 * licence is never valid. Build on Linux: cc -shared -fPIC -o PresetEditorDll.dll PresetEditorDll.c -lm
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <sys/stat.h>
#ifdef _WIN32
#include <windows.h>
#include <direct.h>
#include <io.h>
#define EXPORT __declspec(dllexport)
#define MAKE_DIR(p) _mkdir(p)
#else
#include <dirent.h>
#define EXPORT __attribute__((visibility("default")))
#define MAKE_DIR(p) mkdir(p, 0755)
#endif

typedef unsigned char BOOL1; /* bool returns are one byte */

typedef struct
{
    double inputgainl, inputgainr, wbdrive, lodrive, middrive, hidrive, bassphat, bassdeep;
    double mixlow, mixmiddle, mixhigh, finallimit, outputgainl, outputgainr;
    int wbgate, logate, midgate, higate;
    unsigned int wbrelease, lorelease, midrelease, hirelease, outputfilter;
} Preset;

typedef struct
{
    int isPlaying, wbControl, loControl, midControl, hiControl;
    unsigned int inL, inR, outL, outR, wbMeter, loMeter, midMeter, hiMeter, finL, finR;
    double bytesProcessed, bytesTotal;
} PresetLevels;

typedef void (*NameCallback)(const char *name);

static char lastError[512];
static NameCallback audioDeviceCallback, presetCallback;
static int playing, looping;
static double rangeStart, rangeEnd, byteRate, dataBytes, startedAt;

static void SetError(const char *message, const char *name)
{
    snprintf(lastError, sizeof(lastError), "%s '%s'", message, name);
}

static double Now(void)
{
    struct timespec ts;
    timespec_get(&ts, TIME_UTC);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* <ProgramData>/Brabevex Systems/DraneLia/Presets, created on the way; /usr/share without ProgramData. */
static const char *PresetFolder(void)
{
    static char folder[1024];
    const char *data = getenv("ProgramData");
    snprintf(folder, sizeof(folder), "%s/Brabevex Systems", data ? data : "/usr/share");
    MAKE_DIR(folder);
    strcat(folder, "/DraneLia");
    MAKE_DIR(folder);
    strcat(folder, "/Presets");
    MAKE_DIR(folder);
    return folder;
}

static const char *PresetPath(const char *name, char *path, size_t size)
{
    snprintf(path, size, "%s/%s.omn", PresetFolder(), name);
    return path;
}

static int Exists(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0;
}

static BOOL1 WritePreset(const char *name, const Preset *preset, const char *mode)
{
    char path[1200];
    FILE *f = fopen(PresetPath(name, path, sizeof(path)), mode);
    if (f == NULL)
    {
        SetError("Cannot write preset", name);
        return 0;
    }
    int ok = fwrite(preset, sizeof(Preset), 1, f) == 1;
    return (BOOL1)((fclose(f) == 0) && ok);
}

/* Reads the byte rate and data size of a PCM WAV file; 0 when the header cannot be read. */
static int ReadWavHeader(const char *file, double *rate, double *bytes)
{
    unsigned char head[12], chunk[8], fmt[16];
    FILE *f = fopen(file, "rb");
    int found = 0;
    *rate = 0;
    if (f == NULL)
        return 0;
    if (fread(head, 1, 12, f) == 12 && memcmp(head, "RIFF", 4) == 0 && memcmp(head + 8, "WAVE", 4) == 0)
    {
        while (fread(chunk, 1, 8, f) == 8)
        {
            long size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (long)chunk[7] << 24;
            if (memcmp(chunk, "fmt ", 4) == 0 && size >= 16 && fread(fmt, 1, 16, f) == 16)
            {
                *rate = (double)(fmt[8] | fmt[9] << 8 | fmt[10] << 16 | (unsigned long)fmt[11] << 24);
                size -= 16;
            }
            else if (memcmp(chunk, "data", 4) == 0)
            {
                *bytes = (double)size;
                found = *rate > 0;
                break;
            }
            fseek(f, size + (size & 1), SEEK_CUR);
        }
    }
    fclose(f);
    return found;
}

EXPORT BOOL1 Init(void) { return 1; }

EXPORT BOOL1 Destroy(void)
{
    playing = 0;
    return 1;
}

EXPORT BOOL1 IsLicenseValid(void) { return 0; }

EXPORT char *LastError(void)
{
#ifdef _WIN32
    char *copy = (char *)CoTaskMemAlloc(strlen(lastError) + 1);
#else
    char *copy = (char *)malloc(strlen(lastError) + 1);
#endif
    strcpy(copy, lastError);
    return copy;
}

EXPORT double GetFileDuration(const char *file)
{
    double rate, bytes;
    if (!ReadWavHeader(file, &rate, &bytes))
        return -1.0;
    return bytes / rate;
}

EXPORT BOOL1 ProcessStart(const char *file, double start, double end, int loop, const char *preset, const char *device)
{
    char path[1200];
    (void)device;
    if (!ReadWavHeader(file, &byteRate, &dataBytes))
    {
        SetError("Cannot read audio file", file);
        return 0;
    }
    if (preset != NULL && preset[0] != '\0' && !Exists(PresetPath(preset, path, sizeof(path))))
    {
        SetError("Cannot find preset", preset);
        return 0;
    }
    rangeStart = start < 0 ? 0 : start;
    rangeEnd = (end <= rangeStart || end * byteRate > dataBytes) ? dataBytes / byteRate : end;
    looping = loop;
    startedAt = Now();
    playing = 1;
    return 1;
}

EXPORT void ProcessStop(void) { playing = 0; }

EXPORT BOOL1 GetPresetLevels(PresetLevels *levels)
{
    double position = rangeStart + Now() - startedAt;
    memset(levels, 0, sizeof(PresetLevels));
    if (playing && position >= rangeEnd)
    {
        if (looping && rangeEnd > rangeStart)
            position = rangeStart + fmod(position - rangeStart, rangeEnd - rangeStart);
        else
            playing = 0;
    }
    levels->isPlaying = playing;
    levels->bytesProcessed = (playing ? position : rangeEnd) * byteRate;
    levels->bytesTotal = dataBytes;
    return 1;
}

EXPORT void SetPresetLevelSize(unsigned int ioSize, int ioDb, unsigned int otherSize, int otherDb)
{
    (void)ioSize; (void)ioDb; (void)otherSize; (void)otherDb;
}

EXPORT BOOL1 SetPresetParamDouble(unsigned int id, double value) { (void)id; (void)value; return 1; }
EXPORT BOOL1 SetPresetParamBool(unsigned int id, int value) { (void)id; (void)value; return 1; }
EXPORT BOOL1 SetPresetParamByte(unsigned int id, unsigned char value) { (void)id; (void)value; return 1; }

EXPORT BOOL1 CreateCalraraPreset(const char *name)
{
    Preset preset;
    memset(&preset, 0, sizeof(preset));
    return WritePreset(name, &preset, "wbx");
}

EXPORT BOOL1 SaveCalraraPreset(const char *name, const Preset *preset)
{
    return WritePreset(name, preset, "wb");
}

EXPORT BOOL1 LoadCalraraPreset(const char *name, Preset *preset)
{
    char path[1200];
    FILE *f = fopen(PresetPath(name, path, sizeof(path)), "rb");
    memset(preset, 0, sizeof(Preset));
    if (f == NULL)
    {
        SetError("Cannot read preset", name);
        return 0;
    }
    int ok = fread(preset, sizeof(Preset), 1, f) == 1;
    fclose(f);
    if (!ok)
        SetError("Cannot read preset", name);
    return (BOOL1)ok;
}

EXPORT BOOL1 CopyCalraraPreset(const char *oldName, const char *newName)
{
    Preset preset;
    return LoadCalraraPreset(oldName, &preset) && WritePreset(newName, &preset, "wbx");
}

EXPORT BOOL1 RenameCalraraPreset(const char *oldName, const char *newName)
{
    char oldPath[1200], newPath[1200];
    PresetPath(oldName, oldPath, sizeof(oldPath));
    if (Exists(PresetPath(newName, newPath, sizeof(newPath))) || rename(oldPath, newPath) != 0)
    {
        SetError("Cannot rename preset", oldName);
        return 0;
    }
    return 1;
}

EXPORT BOOL1 DeleteCalraraPreset(const char *name)
{
    char path[1200];
    if (remove(PresetPath(name, path, sizeof(path))) != 0)
    {
        SetError("Cannot delete preset", name);
        return 0;
    }
    return 1;
}

EXPORT void EnumAudioDevicesSetCallback(NameCallback callback) { audioDeviceCallback = callback; }

EXPORT void EnumAudioDevices(void)
{
    if (audioDeviceCallback != NULL)
        audioDeviceCallback("Default sound device");
}

EXPORT void EnumCalraraPresetsSetCallback(NameCallback callback) { presetCallback = callback; }

static void ReportPreset(char *fileName)
{
    size_t length = strlen(fileName);
    if (presetCallback != NULL && length > 4 && strcmp(fileName + length - 4, ".omn") == 0)
    {
        fileName[length - 4] = '\0';
        presetCallback(fileName);
    }
}

EXPORT void EnumCalraraPresets(void)
{
    char name[1024];
#ifdef _WIN32
    struct _finddata_t found;
    char pattern[1200];
    snprintf(pattern, sizeof(pattern), "%s/*.omn", PresetFolder());
    intptr_t handle = _findfirst(pattern, &found);
    if (handle == -1)
        return;
    do
    {
        snprintf(name, sizeof(name), "%s", found.name);
        ReportPreset(name);
    } while (_findnext(handle, &found) == 0);
    _findclose(handle);
#else
    DIR *dir = opendir(PresetFolder());
    struct dirent *entry;
    if (dir == NULL)
        return;
    while ((entry = readdir(dir)) != NULL)
    {
        snprintf(name, sizeof(name), "%s", entry->d_name);
        ReportPreset(name);
    }
    closedir(dir);
#endif
}
