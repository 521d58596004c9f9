/*
 * A stand-in for the two calls Darkroom makes into Windows' shell32 (RecycleBin.cs), for Linux:
 * the freedesktop trash ($XDG_DATA_HOME/Trash, else $HOME/.local/share/Trash) stands for the Recycle Bin.
 * SHQueryRecycleBinW answers whether it can be written; SHFileOperationW with FO_DELETE moves each file into it,
 * with its .trashinfo.
 * Built by the test project into shell32.dll beside the test assemblies, a name .NET probes on Linux.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

typedef struct { unsigned int cbSize; long long i64Size; long long i64NumItems; } SHQUERYRBINFO;

/* One UTF-16 name, up to its terminator, as UTF-8. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

static void folders(char *trash, size_t size)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(trash, size, "%s/Trash", data);
    else snprintf(trash, size, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : ".");
    char sub[4096];
    mkdir(data && *data ? data : trash, 0700);
    mkdir(trash, 0700);
    snprintf(sub, sizeof sub, "%s/files", trash); mkdir(sub, 0700);
    snprintf(sub, sizeof sub, "%s/info", trash); mkdir(sub, 0700);
}

/* One trash in the home folder serves every drive: there is a bin when its files folder can be written. */
int SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info)
{
    char trash[4096], files[4096];
    (void)root;
    folders(trash, sizeof trash);
    snprintf(files, sizeof files, "%s/files", trash);
    info->i64Size = 0;
    info->i64NumItems = 0;
    return access(files, W_OK) == 0 ? 0 : (int)0x80004005; /* E_FAIL */
}

static int trash_one(const char *path)
{
    char trash[4096], target[4096], info[4096], stamp[32];
    folders(trash, sizeof trash);
    const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    /* A name already in the bin gets a number, so nothing there is overwritten. */
    for (int n = 1;; n++) {
        if (n == 1) snprintf(info, sizeof info, "%s/info/%s.trashinfo", trash, name);
        else snprintf(info, sizeof info, "%s/info/%s.%d.trashinfo", trash, name, n);
        if (n == 1) snprintf(target, sizeof target, "%s/files/%s", trash, name);
        else snprintf(target, sizeof target, "%s/files/%s.%d", trash, name, n);
        if (access(target, F_OK) != 0 && access(info, F_OK) != 0) break;
    }
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    FILE *f = fopen(info, "w");
    if (!f) return errno;
    fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path, stamp);
    fclose(f);
    if (rename(path, target) != 0) { int e = errno; unlink(info); return e; }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != 3) return 0x78; /* only FO_DELETE is asked for */
    /* pFrom is a list of names, each ended by a null, the list by a second one. */
    for (const uint16_t *p = op->pFrom; *p; ) {
        char *path = utf8(p);
        int code = trash_one(path);
        free(path);
        if (code != 0) { op->fAnyOperationsAborted = 1; return code; }
        while (*p) p++;
        p++;
    }
    return 0;
}
