/* Stand-in for the Windows functions (kernel32, shell32) that the program calls, for running
   it under Mono on Linux. Mono's dllmap (see stubs/run) sends kernel32.dll and shell32.dll
   here. Each function does the real work on this machine's file system:
   - paths in Win32's forms (the \\?\ prefix, backslashes) become this machine's paths, and a
     "dir\*" pattern lists the directory;
   - WIN32_FIND_DATAW is filled from lstat: a symbolic link is a reparse point with a
     name-surrogate tag, a file holding fewer blocks than its size is sparse;
   - sizes on disk come from the blocks a file holds, free space from statvfs;
   - errno is left as the last error (ENOENT is 2, as ERROR_FILE_NOT_FOUND);
   - the Recycle Bin is the desktop trash under the home folder, Downloads is
     XDG_DOWNLOAD_DIR or ~/Downloads. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;

typedef struct { DWORD low, high; } FILETIME;

typedef struct {
    DWORD attributes;
    FILETIME created, accessed, written;
    DWORD size_high, size_low;
    DWORD reserved0, reserved1;
    WCHAR name[260];
    WCHAR alt_name[14];
} FIND_DATA;

typedef struct {
    DWORD attributes;
    FILETIME created, accessed, written;
    DWORD volume_serial;
    DWORD size_high, size_low;
    DWORD links;
    DWORD index_high, index_low;
} BY_HANDLE_INFO;

typedef struct {
    DWORD size;
    int64_t bytes;
    int64_t items;
} RECYCLE_INFO;

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

typedef struct {
    DIR *dir;
    char *path;
} FIND;

#define ATTR_DIRECTORY 0x10
#define ATTR_ARCHIVE 0x20
#define ATTR_SPARSE 0x200
#define ATTR_REPARSE 0x400
#define TAG_SYMLINK 0xA000000Cu

/* UTF-16 to UTF-8, with the Win32 path forms turned into this machine's. */
static char *to_path(const WCHAR *w)
{
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    if (strncmp(s, "//?/", 4) == 0) memmove(s, s + 4, strlen(s + 4) + 1);
    /* A root scan joins "/" and a name with a backslash, giving "//name". */
    while (s[0] == '/' && s[1] == '/') memmove(s, s + 1, strlen(s));
    return s;
}

/* UTF-8 to UTF-16 into a fixed buffer, always terminated. */
static size_t to_wide(const char *s, WCHAR *w, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 2 < cap) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) { c -= 0x10000; w[n++] = 0xD800 + (c >> 10); w[n++] = 0xDC00 + (c & 0x3FF); }
        else w[n++] = (WCHAR)c;
    }
    w[n] = 0;
    return n;
}

static FILETIME filetime(struct timespec t)
{
    uint64_t v = (uint64_t)t.tv_sec * 10000000ull + t.tv_nsec / 100 + 116444736000000000ull;
    FILETIME f = { (DWORD)v, (DWORD)(v >> 32) };
    return f;
}

static DWORD attributes(const struct stat *st)
{
    if (S_ISLNK(st->st_mode)) return ATTR_REPARSE;
    if (S_ISDIR(st->st_mode)) return ATTR_DIRECTORY;
    DWORD a = ATTR_ARCHIVE;
    if ((int64_t)st->st_blocks * 512 < (int64_t)st->st_size) a |= ATTR_SPARSE;
    return a;
}

static int fill(FIND *f, FIND_DATA *data)
{
    struct dirent *e;
    errno = 0;
    if (!(e = readdir(f->dir))) { if (!errno) errno = 18; return 0; }   /* 18: ERROR_NO_MORE_FILES */
    memset(data, 0, sizeof *data);
    to_wide(e->d_name, data->name, 260);
    char *full = malloc(strlen(f->path) + strlen(e->d_name) + 2);
    strcpy(full, f->path);
    strcat(full, "/");
    strcat(full, e->d_name);
    struct stat st;
    if (lstat(full, &st) == 0) {
        data->attributes = attributes(&st);
        if (S_ISLNK(st.st_mode)) data->reserved0 = TAG_SYMLINK;
        if (!S_ISDIR(st.st_mode)) {
            data->size_high = (DWORD)((uint64_t)st.st_size >> 32);
            data->size_low = (DWORD)st.st_size;
        }
        data->created = filetime(st.st_ctim);
        data->accessed = filetime(st.st_atim);
        data->written = filetime(st.st_mtim);
    } else data->attributes = ATTR_ARCHIVE;
    free(full);
    return 1;
}

void *FindFirstFileExW(const WCHAR *pattern, int level, FIND_DATA *data, int op, void *filter, int flags)
{
    (void)level; (void)op; (void)filter; (void)flags;
    char *path = to_path(pattern);
    size_t n = strlen(path);
    if (n >= 2 && strcmp(path + n - 2, "/*") == 0) path[n == 2 ? 1 : n - 2] = 0;
    DIR *d = opendir(path);
    if (!d) { int e = errno; free(path); errno = e; return (void *)-1; }
    FIND *f = malloc(sizeof *f);
    f->dir = d;
    f->path = path;
    if (!fill(f, data)) { int e = errno; closedir(d); free(path); free(f); errno = e == 18 ? 2 : e; return (void *)-1; }
    return f;
}

int FindNextFileW(void *handle, FIND_DATA *data)
{
    return fill((FIND *)handle, data);
}

int FindClose(void *handle)
{
    FIND *f = handle;
    closedir(f->dir);
    free(f->path);
    free(f);
    return 1;
}

DWORD SetErrorMode(DWORD mode)
{
    (void)mode;
    return 0;
}

int GetDiskFreeSpaceW(const WCHAR *root, DWORD *sectors_per_cluster, DWORD *bytes_per_sector, DWORD *free_clusters, DWORD *total_clusters)
{
    char *path = to_path(root);
    struct statvfs v;
    int r = statvfs(path, &v);
    free(path);
    if (r != 0) return 0;
    unsigned long cluster = v.f_frsize ? v.f_frsize : v.f_bsize;
    *bytes_per_sector = 512;
    *sectors_per_cluster = cluster >= 512 ? (DWORD)(cluster / 512) : 1;
    *free_clusters = v.f_bavail > 0xFFFFFFFFul ? 0xFFFFFFFFu : (DWORD)v.f_bavail;
    *total_clusters = v.f_blocks > 0xFFFFFFFFul ? 0xFFFFFFFFu : (DWORD)v.f_blocks;
    return 1;
}

DWORD GetCompressedFileSizeW(const WCHAR *name, DWORD *high)
{
    char *path = to_path(name);
    struct stat st;
    int r = stat(path, &st);
    free(path);
    if (r != 0) { if (high) *high = 0; return 0xFFFFFFFFu; }
    uint64_t bytes = (uint64_t)st.st_blocks * 512;
    if (high) *high = (DWORD)(bytes >> 32);
    errno = 0;
    return (DWORD)bytes;
}

/* Mono hands over a FileStream's handle as its file descriptor. */
int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_INFO *info)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = attributes(&st);
    info->created = filetime(st.st_ctim);
    info->accessed = filetime(st.st_atim);
    info->written = filetime(st.st_mtim);
    info->volume_serial = (DWORD)st.st_dev;
    info->size_high = (DWORD)((uint64_t)st.st_size >> 32);
    info->size_low = (DWORD)st.st_size;
    info->links = (DWORD)st.st_nlink;
    info->index_high = (DWORD)((uint64_t)st.st_ino >> 32);
    info->index_low = (DWORD)st.st_ino;
    return 1;
}

/* Bytes under a folder, links not followed. */
static int64_t tree_size(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return 0;
    if (!S_ISDIR(st.st_mode)) return S_ISREG(st.st_mode) ? st.st_size : 0;
    int64_t total = 0;
    DIR *d = opendir(path);
    if (!d) return 0;
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *full = malloc(strlen(path) + strlen(e->d_name) + 2);
        strcpy(full, path);
        strcat(full, "/");
        strcat(full, e->d_name);
        total += tree_size(full);
        free(full);
    }
    closedir(d);
    return total;
}

static const char *home(void)
{
    const char *h = getenv("HOME");
    return h && *h ? h : "/";
}

int SHQueryRecycleBinW(const WCHAR *root, RECYCLE_INFO *info)
{
    (void)root;
    char path[4096];
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(path, sizeof path, "%s/Trash/files", data);
    else snprintf(path, sizeof path, "%s/.local/share/Trash/files", home());
    info->bytes = 0;
    info->items = 0;
    DIR *d = opendir(path);
    if (!d) return 0;   /* no trash yet: empty */
    struct dirent *e;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char full[8192];
        snprintf(full, sizeof full, "%s/%s", path, e->d_name);
        info->items++;
        info->bytes += tree_size(full);
    }
    closedir(d);
    return 0;
}

static const GUID downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

/* The string is freed by Marshal.FreeCoTaskMem, which is free() under Mono. */
int SHGetKnownFolderPath(const GUID *id, DWORD flags, void *token, WCHAR **out)
{
    (void)flags; (void)token;
    *out = NULL;
    if (memcmp(id, &downloads, sizeof downloads) != 0) return (int)0x80070002;
    char path[4096];
    const char *x = getenv("XDG_DOWNLOAD_DIR");
    if (x && *x) snprintf(path, sizeof path, "%s", x);
    else snprintf(path, sizeof path, "%s/Downloads", home());
    size_t cap = strlen(path) * 2 + 2;
    *out = malloc(cap * sizeof(WCHAR));
    to_wide(path, *out, cap);
    return 0;
}
