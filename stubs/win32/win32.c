/*
 * STAND-IN for the Windows host: the kernel32 and advapi32 functions that
 * src/WELLEVIK/Win32.cs declares and the cloner calls, over a stand-in machine folder.
 * Built twice, as libkernel32.so and libadvapi32.so, and found through LD_LIBRARY_PATH.
 *
 * The machine folder is named by SCC_MACHINE. Its file `volumes` has a line a volume:
 * `NAME LABEL SIZE_BYTES DISK PARTITION`; the volume's root is the folder $SCC_MACHINE/NAME,
 * named by that absolute path ending in '/'. Optional raw images $SCC_MACHINE/PhysicalDriveN
 * (512-byte sectors, sector 0 the MBR) stand for \\.\PhysicalDriveN. The folder is read on
 * each call.
 *
 * Handles that CreateFileW returns come from Mono itself (System.IO.MonoIO.Open), so Mono's
 * FileStream and SafeFileHandle accept and close them; the handle is the file descriptor. The
 * path of each handle is kept for the calls that must not follow a link. Failures set errno
 * to the Windows error code, which Mono hands to Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <ftw.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/xattr.h>
#include <unistd.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/image.h>
#include <mono/metadata/loader.h>
#include <mono/metadata/metadata.h>
#include <mono/metadata/object.h>

typedef int BOOL;
typedef uint16_t WCHAR;
#define INVALID_HANDLE ((void *)(intptr_t)-1)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_FUNCTION 1
#define ERROR_NO_MORE_FILES 18
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_MORE_DATA 234
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NOT_A_REPARSE_POINT 4390

#define ATTR_READONLY 0x1
#define ATTR_HIDDEN 0x2
#define ATTR_SYSTEM 0x4
#define ATTR_DIRECTORY 0x10
#define ATTR_ARCHIVE 0x20
#define ATTR_NORMAL 0x80
#define ATTR_REPARSE_POINT 0x400
#define FLAG_OPEN_REPARSE_POINT 0x00200000
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define TAG_SYMLINK 0xA000000Cu
#define FSCTL_GET_NTFS_VOLUME_DATA 0x00090064
#define FSCTL_SET_REPARSE_POINT 0x000900A4
#define FSCTL_GET_REPARSE_POINT 0x000900A8
#define XATTR_NAME "user.scc.attributes"

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t attributes;
    FILETIME creation, access, write;
    uint32_t size_high, size_low, reserved0, reserved1;
    WCHAR name[260];
    WCHAR alternate[14];
} WIN32_FIND_DATAW;

typedef struct {
    uint32_t attributes;
    FILETIME creation, access, write;
    uint32_t volume_serial, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;

/* ---- strings and paths ---- */

static void to_utf8(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* Writes s as UTF-16 into out (size characters with the terminator); returns its length. */
static size_t to_utf16(const char *s, WCHAR *out, size_t size)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) {
            if (out && n + 1 < size) out[n] = 0xD800 + ((c - 0x10000) >> 10);
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (out && n + 1 < size) out[n] = c;
        n++;
    }
    if (out && size) out[n < size ? n : size - 1] = 0;
    return n;
}

/* The machine folder as an absolute path without a trailing '/'. */
static void machine(char *out)
{
    const char *m = getenv("SCC_MACHINE");
    char cwd[PATH_MAX] = "";
    if (!m) m = ".";
    if (m[0] != '/' && getcwd(cwd, sizeof cwd)) strcat(cwd, "/");
    snprintf(out, PATH_MAX, "%s%s", cwd, m);
    size_t n = strlen(out);
    while (n > 1 && out[n - 1] == '/') out[--n] = 0;
}

/* A Windows-style path as a Linux one: \ and / both separate, runs count as one. */
static void to_path(const WCHAR *w, char *out)
{
    char tmp[PATH_MAX], cwd[PATH_MAX];
    to_utf8(w, tmp, sizeof tmp);
    char *s = tmp;
    if (!strncmp(s, "\\\\?\\", 4)) s += 4;
    if (!strncmp(s, "\\\\.\\", 4)) {
        s += 4;
        if (!strncasecmp(s, "PhysicalDrive", 13)) {
            machine(out);
            snprintf(out + strlen(out), PATH_MAX - strlen(out), "/PhysicalDrive%s", s + 13);
            return;
        }
    }
    size_t n = 0;
    if (*s != '/' && *s != '\\' && getcwd(cwd, sizeof cwd)) {
        n = strlen(cwd);
        memcpy(out, cwd, n);
        out[n++] = '/';
    }
    for (; *s && n < PATH_MAX - 1; s++) {
        char c = *s == '\\' ? '/' : *s;
        if (c == '/' && n > 0 && out[n - 1] == '/') continue;
        out[n++] = c;
    }
    while (n > 1 && out[n - 1] == '/') n--;
    out[n] = 0;
}

/* The Windows error for a failed call on path. */
static int win_error(int e, const char *path)
{
    switch (e) {
    case ENOENT: {
        char parent[PATH_MAX];
        struct stat st;
        snprintf(parent, sizeof parent, "%s", path);
        char *slash = strrchr(parent, '/');
        if (slash && slash != parent) *slash = 0;
        return stat(parent, &st) == 0 && S_ISDIR(st.st_mode) ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
    }
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    default: return ERROR_ACCESS_DENIED;
    }
}

static BOOL fail(int code) { errno = code; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

/* ---- the machine's volumes and disks ---- */

typedef struct {
    char name[128], label[128];
    unsigned long long size;
    int disk, partition;
} VOLUME;

static int read_volumes(VOLUME *v, int max)
{
    char path[PATH_MAX], line[512];
    machine(path);
    strcat(path, "/volumes");
    FILE *f = fopen(path, "r");
    int n = 0;
    if (!f) return 0;
    while (n < max && fgets(line, sizeof line, f))
        if (sscanf(line, "%127s %127s %llu %d %d", v[n].name, v[n].label, &v[n].size, &v[n].disk, &v[n].partition) == 5) n++;
    fclose(f);
    return n;
}

static void volume_root(const VOLUME *v, char *out)
{
    machine(out);
    snprintf(out + strlen(out), PATH_MAX - strlen(out), "/%s", v->name);
}

/* The volume whose root holds path. */
static int find_volume(const char *path, VOLUME *out)
{
    VOLUME v[64];
    char root[PATH_MAX];
    int n = read_volumes(v, 64);
    for (int i = 0; i < n; i++) {
        volume_root(&v[i], root);
        size_t len = strlen(root);
        if (!strncmp(path, root, len) && (path[len] == 0 || path[len] == '/')) {
            *out = v[i];
            return 1;
        }
    }
    return 0;
}

/* The serial number NTFS keeps at its partition's start + 72; 0 without a disk image. */
static uint64_t volume_serial(const VOLUME *v)
{
    char path[PATH_MAX];
    unsigned char mbr[512];
    uint64_t serial = 0;
    machine(path);
    snprintf(path + strlen(path), PATH_MAX - strlen(path), "/PhysicalDrive%d", v->disk);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    if (fread(mbr, 1, 512, f) == 512 && v->partition >= 0 && v->partition < 4) {
        uint32_t lba;
        memcpy(&lba, mbr + 446 + 16 * v->partition + 8, 4);
        if (fseek(f, (long)lba * 512 + 72, SEEK_SET) == 0 && fread(&serial, 1, 8, f) != 8) serial = 0;
    }
    fclose(f);
    return serial;
}

static unsigned long long used_bytes;
static int add_size(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    if (S_ISREG(st->st_mode)) used_bytes += st->st_size;
    return 0;
}

static unsigned long long free_bytes(const VOLUME *v)
{
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    char root[PATH_MAX];
    unsigned long long used;
    volume_root(v, root);
    pthread_mutex_lock(&lock);
    used_bytes = 0;
    nftw(root, add_size, 32, FTW_PHYS);
    used = used_bytes;
    pthread_mutex_unlock(&lock);
    return v->size > used ? v->size - used : 0;
}

/* ---- file handles ---- */

static pthread_mutex_t handle_lock = PTHREAD_MUTEX_INITIALIZER;
static char *handle_path[65536];
static char handle_is_link[65536];
static MonoMethod *monoio_open;

/* Opens path through System.IO.MonoIO.Open(string, FileMode, FileAccess, FileShare, FileOptions, out MonoIOError). */
static intptr_t mono_open(const char *path, int mode, int access, int share, int *error)
{
    if (!monoio_open) {
        MonoClass *klass = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
        void *iter = NULL;
        MonoMethod *m;
        while ((m = mono_class_get_methods(klass, &iter))) {
            void *params = NULL;
            if (!strcmp(mono_method_get_name(m), "Open") &&
                mono_type_get_type(mono_signature_get_params(mono_method_signature(m), &params)) == MONO_TYPE_STRING)
                monoio_open = m;
        }
    }
    int options = 0;
    *error = 0;
    void *args[6] = { mono_string_new(mono_domain_get(), path), &mode, &access, &share, &options, error };
    MonoObject *exc = NULL;
    MonoObject *result = mono_runtime_invoke(monoio_open, NULL, args, &exc);
    if (exc || !result) {
        *error = ERROR_ACCESS_DENIED;
        return -1;
    }
    return *(intptr_t *)mono_object_unbox(result);
}

static int handle_info(void *h, char *path)
{
    intptr_t fd = (intptr_t)h;
    int is_link = 0;
    path[0] = 0;
    pthread_mutex_lock(&handle_lock);
    if (fd >= 0 && fd < 65536 && handle_path[fd]) {
        strcpy(path, handle_path[fd]);
        is_link = handle_is_link[fd];
    }
    pthread_mutex_unlock(&handle_lock);
    return is_link;
}

/* stat of a handle: the link itself for a link handle. */
static int handle_stat(void *h, struct stat *st)
{
    char path[PATH_MAX];
    return handle_info(h, path) ? lstat(path, st) : fstat((int)(intptr_t)h, st);
}

void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[PATH_MAX];
    struct stat st;
    int error;
    to_path(name, path);
    /* A link opened as itself gets a stand-in descriptor; the calls on it use the path. */
    int is_link = (flags & FLAG_OPEN_REPARSE_POINT) && lstat(path, &st) == 0 && S_ISLNK(st.st_mode);
    int mode_access = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? 3 : 2) : 1;
    /* A folder opens for reading only; its times and reparse data are set through the path. */
    if (!is_link && stat(path, &st) == 0 && S_ISDIR(st.st_mode)) {
        mode_access = 1;
        disposition = 3;
    }
    /* CreationDisposition and FileMode share their numbers. Every handle shares everything:
     * Mono's FileStream does not close a handle it was given, so the handle stays open until
     * it is collected, and a narrower share would refuse the next open of the same file. */
    intptr_t fd = mono_open(is_link ? "/dev/null" : path, disposition, mode_access, 7, &error);
    if (fd == -1) {
        errno = error;
        return INVALID_HANDLE;
    }
    pthread_mutex_lock(&handle_lock);
    if (fd >= 0 && fd < 65536) {
        free(handle_path[fd]);
        handle_path[fd] = strdup(path);
        handle_is_link[fd] = is_link;
    }
    pthread_mutex_unlock(&handle_lock);
    errno = 0;
    return (void *)fd;
}

/* ---- attributes and entries ---- */

static uint32_t attributes_of(const char *path, const struct stat *lst)
{
    struct stat st;
    uint32_t attributes = 0, kept;
    if (S_ISLNK(lst->st_mode)) {
        attributes = ATTR_REPARSE_POINT;
        if (stat(path, &st) == 0 && S_ISDIR(st.st_mode)) attributes |= ATTR_DIRECTORY;
        return attributes;
    }
    if (S_ISDIR(lst->st_mode)) attributes |= ATTR_DIRECTORY;
    if (!(lst->st_mode & S_IWUSR)) attributes |= ATTR_READONLY;
    if (getxattr(path, XATTR_NAME, &kept, sizeof kept) == sizeof kept) attributes |= kept;
    else if (!S_ISDIR(lst->st_mode)) attributes |= ATTR_ARCHIVE;
    return attributes ? attributes : ATTR_NORMAL;
}

static FILETIME file_time(struct timespec t)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ull) * 10000000ull + t.tv_nsec / 100;
    FILETIME ft = { (uint32_t)v, (uint32_t)(v >> 32) };
    return ft;
}

static struct timespec unix_time(const FILETIME *ft)
{
    uint64_t v = ((uint64_t)ft->high << 32) | ft->low;
    struct timespec t = { (time_t)(v / 10000000ull) - 11644473600ll, (long)(v % 10000000ull) * 100 };
    return t;
}

static int fill_find_data(const char *path, const char *name, WIN32_FIND_DATAW *data)
{
    struct stat st;
    if (lstat(path, &st) != 0) return 0;
    memset(data, 0, sizeof *data);
    data->attributes = attributes_of(path, &st);
    data->creation = file_time(st.st_ctim);
    data->access = file_time(st.st_atim);
    data->write = file_time(st.st_mtim);
    if (S_ISREG(st.st_mode)) {
        data->size_high = (uint64_t)st.st_size >> 32;
        data->size_low = (uint32_t)st.st_size;
    }
    if (S_ISLNK(st.st_mode)) data->reserved0 = TAG_SYMLINK;
    to_utf16(name, data->name, 260);
    return 1;
}

uint32_t GetFileAttributesW(const WCHAR *name)
{
    char path[PATH_MAX];
    struct stat st;
    to_path(name, path);
    if (lstat(path, &st) != 0) {
        errno = win_error(errno, path);
        return 0xFFFFFFFF;
    }
    errno = 0;
    return attributes_of(path, &st);
}

BOOL SetFileAttributesW(const WCHAR *name, uint32_t attributes)
{
    char path[PATH_MAX];
    struct stat st;
    to_path(name, path);
    if (lstat(path, &st) != 0) return fail(win_error(errno, path));
    if (S_ISLNK(st.st_mode)) return ok();
    mode_t mode = (attributes & ATTR_READONLY) ? st.st_mode & ~(S_IWUSR | S_IWGRP | S_IWOTH) : st.st_mode | S_IWUSR;
    uint32_t kept = attributes & (ATTR_HIDDEN | ATTR_SYSTEM | ATTR_ARCHIVE);
    if (chmod(path, mode & 07777) != 0 || setxattr(path, XATTR_NAME, &kept, sizeof kept, 0) != 0)
        return fail(win_error(errno, path));
    return ok();
}

BOOL CreateDirectoryW(const WCHAR *name, void *security)
{
    char path[PATH_MAX];
    to_path(name, path);
    return mkdir(path, 0777) == 0 ? ok() : fail(win_error(errno, path));
}

BOOL RemoveDirectoryW(const WCHAR *name)
{
    char path[PATH_MAX];
    struct stat st;
    to_path(name, path);
    if (lstat(path, &st) != 0) return fail(win_error(errno, path));
    if (S_ISLNK(st.st_mode)) return unlink(path) == 0 ? ok() : fail(win_error(errno, path));
    if (!(st.st_mode & S_IWUSR)) return fail(ERROR_ACCESS_DENIED);
    return rmdir(path) == 0 ? ok() : fail(win_error(errno, path));
}

BOOL DeleteFileW(const WCHAR *name)
{
    char path[PATH_MAX];
    struct stat st;
    to_path(name, path);
    if (lstat(path, &st) != 0) return fail(win_error(errno, path));
    if (S_ISDIR(st.st_mode) || (!S_ISLNK(st.st_mode) && !(st.st_mode & S_IWUSR))) return fail(ERROR_ACCESS_DENIED);
    return unlink(path) == 0 ? ok() : fail(win_error(errno, path));
}

BOOL CreateHardLinkW(const WCHAR *new_name, const WCHAR *existing_name, void *security)
{
    char path[PATH_MAX], existing[PATH_MAX];
    to_path(new_name, path);
    to_path(existing_name, existing);
    return link(existing, path) == 0 ? ok() : fail(win_error(errno, path));
}

uint32_t GetCompressedFileSizeW(const WCHAR *name, uint32_t *high)
{
    char path[PATH_MAX];
    struct stat st;
    to_path(name, path);
    if (lstat(path, &st) != 0) {
        errno = win_error(errno, path);
        return 0xFFFFFFFF;
    }
    uint64_t size = S_ISREG(st.st_mode) ? (uint64_t)st.st_size : 0;
    if (high) *high = size >> 32;
    errno = 0;
    return (uint32_t)size;
}

/* Makes a relative path absolute from the current folder; leaves the rest as it is. */
uint32_t GetFullPathNameW(const WCHAR *name, uint32_t length, WCHAR *buffer, WCHAR **file_part)
{
    char path[PATH_MAX * 2], cwd[PATH_MAX];
    to_utf8(name, path, PATH_MAX);
    if (path[0] != '/' && path[0] != '\\') {
        if (!getcwd(cwd, sizeof cwd)) return fail(ERROR_PATH_NOT_FOUND);
        size_t n = strlen(cwd);
        memmove(path + n + 1, path, strlen(path) + 1);
        memcpy(path, cwd, n);
        path[n] = '/';
    }
    size_t len = to_utf16(path, NULL, 0);
    errno = 0;
    if (length < len + 1) return len + 1;
    to_utf16(path, buffer, length);
    if (file_part) *file_part = NULL;
    return len;
}

/* ---- searches: entries and volumes ---- */

typedef struct {
    char folder[PATH_MAX];
    char **names;
    int count, next;
} SEARCH;

static SEARCH *searches[256];

static void *new_search(SEARCH *s)
{
    pthread_mutex_lock(&handle_lock);
    for (int i = 0; i < 256; i++)
        if (!searches[i]) {
            searches[i] = s;
            pthread_mutex_unlock(&handle_lock);
            return (void *)(intptr_t)(i + 1);
        }
    pthread_mutex_unlock(&handle_lock);
    return INVALID_HANDLE;
}

static SEARCH *get_search(void *h)
{
    intptr_t i = (intptr_t)h - 1;
    return i >= 0 && i < 256 ? searches[i] : NULL;
}

static void free_search(SEARCH *s)
{
    for (int i = 0; i < s->count; i++) free(s->names[i]);
    free(s->names);
    free(s);
}

static BOOL close_search(void *h)
{
    pthread_mutex_lock(&handle_lock);
    SEARCH *s = get_search(h);
    if (s) searches[(intptr_t)h - 1] = NULL;
    pthread_mutex_unlock(&handle_lock);
    if (!s) return fail(ERROR_ACCESS_DENIED);
    free_search(s);
    return ok();
}

static void add_name(SEARCH *s, const char *name)
{
    s->names = realloc(s->names, sizeof(char *) * (s->count + 1));
    s->names[s->count++] = strdup(name);
}

static BOOL next_entry(SEARCH *s, WIN32_FIND_DATAW *data)
{
    char path[PATH_MAX * 2];
    while (s->next < s->count) {
        const char *name = s->names[s->next++];
        if (s->folder[0]) snprintf(path, sizeof path, "%s/%s", s->folder, name);
        else snprintf(path, sizeof path, "%s", name);
        const char *last = strrchr(name, '/');
        if (fill_find_data(path, last ? last + 1 : name, data)) return ok();
    }
    return fail(ERROR_NO_MORE_FILES);
}

/* A last part with * or ? lists the folder (without . and ..); otherwise finds the entry itself. */
void *FindFirstFileW(const WCHAR *name, WIN32_FIND_DATAW *data)
{
    char path[PATH_MAX];
    struct stat st;
    to_path(name, path);
    SEARCH *s = calloc(1, sizeof *s);
    char *slash = strrchr(path, '/');
    if (slash && strpbrk(slash + 1, "*?")) {
        const char *pattern = slash + 1;
        snprintf(s->folder, PATH_MAX, "%.*s", slash == path ? 1 : (int)(slash - path), path);
        DIR *dir = opendir(s->folder);
        if (!dir) {
            int error = win_error(errno, s->folder);
            free_search(s);
            errno = error == ERROR_FILE_NOT_FOUND ? ERROR_PATH_NOT_FOUND : error;
            return INVALID_HANDLE;
        }
        struct dirent *e;
        while ((e = readdir(dir)))
            if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..") && !fnmatch(pattern, e->d_name, 0)) add_name(s, e->d_name);
        closedir(dir);
    } else if (lstat(path, &st) == 0) {
        add_name(s, path);
    } else {
        int error = win_error(errno, path);
        free_search(s);
        errno = error;
        return INVALID_HANDLE;
    }
    if (!next_entry(s, data)) {
        free_search(s);
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE;
    }
    void *h = new_search(s);
    errno = 0;
    return h;
}

BOOL FindNextFileW(void *h, WIN32_FIND_DATAW *data)
{
    SEARCH *s = get_search(h);
    return s ? next_entry(s, data) : fail(ERROR_ACCESS_DENIED);
}

BOOL FindClose(void *h) { return close_search(h); }

static BOOL next_volume(SEARCH *s, WCHAR *buffer, uint32_t length)
{
    if (s->next >= s->count) return fail(ERROR_NO_MORE_FILES);
    const char *root = s->names[s->next++];
    if (to_utf16(root, NULL, 0) + 1 > length) return fail(ERROR_MORE_DATA);
    to_utf16(root, buffer, length);
    return ok();
}

void *FindFirstVolumeW(WCHAR *buffer, uint32_t length)
{
    VOLUME v[64];
    char root[PATH_MAX + 1];
    int n = read_volumes(v, 64);
    SEARCH *s = calloc(1, sizeof *s);
    for (int i = 0; i < n; i++) {
        volume_root(&v[i], root);
        strcat(root, "/");
        add_name(s, root);
    }
    void *h = new_search(s);
    if (!next_volume(s, buffer, length)) {
        int error = errno;
        close_search(h);
        errno = error;
        return INVALID_HANDLE;
    }
    return h;
}

BOOL FindNextVolumeW(void *h, WCHAR *buffer, uint32_t length)
{
    SEARCH *s = get_search(h);
    return s ? next_volume(s, buffer, length) : fail(ERROR_ACCESS_DENIED);
}

BOOL FindVolumeClose(void *h) { return close_search(h); }

/* ---- calls on handles ---- */

BOOL GetFileInformationByHandle(void *h, BY_HANDLE_FILE_INFORMATION *info)
{
    char path[PATH_MAX];
    struct stat st;
    handle_info(h, path);
    if (handle_stat(h, &st) != 0) return fail(ERROR_ACCESS_DENIED);
    memset(info, 0, sizeof *info);
    info->attributes = attributes_of(path, &st);
    info->creation = file_time(st.st_ctim);
    info->access = file_time(st.st_atim);
    info->write = file_time(st.st_mtim);
    info->size_high = (uint64_t)st.st_size >> 32;
    info->size_low = (uint32_t)st.st_size;
    info->links = st.st_nlink;
    info->index_high = (uint64_t)st.st_ino >> 32;
    info->index_low = (uint32_t)st.st_ino;
    return ok();
}

BOOL GetFileTime(void *h, FILETIME *creation, FILETIME *access, FILETIME *write)
{
    struct stat st;
    if (handle_stat(h, &st) != 0) return fail(ERROR_ACCESS_DENIED);
    if (creation) *creation = file_time(st.st_ctim);
    if (access) *access = file_time(st.st_atim);
    if (write) *write = file_time(st.st_mtim);
    return ok();
}

/* The creation time cannot be set here and is left alone. */
BOOL SetFileTime(void *h, const FILETIME *creation, const FILETIME *access, const FILETIME *write)
{
    char path[PATH_MAX];
    struct timespec times[2] = { { 0, UTIME_OMIT }, { 0, UTIME_OMIT } };
    handle_info(h, path);
    if (access) times[0] = unix_time(access);
    if (write) times[1] = unix_time(write);
    return utimensat(AT_FDCWD, path, times, AT_SYMLINK_NOFOLLOW) == 0 ? ok() : fail(win_error(errno, path));
}

/* Backup streams are plain here: the file's bytes in, the same bytes out, none for a folder or link. */
BOOL BackupRead(void *h, void *buffer, uint32_t length, uint32_t *done, BOOL abort, BOOL security, void **context)
{
    *done = 0;
    if (abort) {
        free(*context);
        *context = NULL;
        return ok();
    }
    if (!*context) *context = malloc(1);
    ssize_t n = read((int)(intptr_t)h, buffer, length);
    if (n < 0 && errno != EISDIR) return fail(ERROR_ACCESS_DENIED);
    *done = n < 0 ? 0 : (uint32_t)n;
    return ok();
}

BOOL BackupWrite(void *h, const void *buffer, uint32_t length, uint32_t *done, BOOL abort, BOOL security, void **context)
{
    *done = 0;
    if (abort) {
        free(*context);
        *context = NULL;
        return ok();
    }
    if (!*context) *context = malloc(1);
    while (*done < length) {
        ssize_t n = write((int)(intptr_t)h, (const char *)buffer + *done, length - *done);
        if (n <= 0) return fail(ERROR_ACCESS_DENIED);
        *done += n;
    }
    return ok();
}

/* Cuts the file at the handle's position; a folder or link has no length to cut. */
BOOL SetEndOfFile(void *h)
{
    off_t at = lseek((int)(intptr_t)h, 0, SEEK_CUR);
    return at >= 0 && ftruncate((int)(intptr_t)h, at) == 0 ? ok() : fail(ERROR_ACCESS_DENIED);
}

/* Symbolic link reparse data: tag, data length, reserved, then the link's own header and names. */
static BOOL get_reparse_point(const char *path, unsigned char *out, uint32_t size, uint32_t *returned)
{
    char target[PATH_MAX];
    ssize_t n = readlink(path, target, sizeof target - 1);
    if (n < 0) return fail(ERROR_NOT_A_REPARSE_POINT);
    target[n] = 0;
    uint16_t chars = to_utf16(target, NULL, 0), bytes = chars * 2;
    uint32_t total = 20 + 2 * bytes, tag = TAG_SYMLINK, flags = target[0] == '/' ? 0 : 1;
    if (size < total) return fail(ERROR_MORE_DATA);
    uint16_t header[6] = { total - 8, 0, 0, bytes, bytes, bytes };
    memcpy(out, &tag, 4);
    memcpy(out + 4, header, 12);
    memcpy(out + 16, &flags, 4);
    to_utf16(target, (WCHAR *)(out + 20), chars + 1);
    to_utf16(target, (WCHAR *)(out + 20 + bytes), chars + 1);
    *returned = total;
    return ok();
}

/* Makes the entry at path the link that the data names (an existing folder must be empty). */
static BOOL set_reparse_point(const char *path, const unsigned char *in)
{
    uint16_t offset, bytes;
    WCHAR name[PATH_MAX];
    char target[PATH_MAX];
    struct stat st;
    memcpy(&offset, in + 8, 2);
    memcpy(&bytes, in + 10, 2);
    if (bytes / 2 >= PATH_MAX) return fail(ERROR_MORE_DATA);
    memcpy(name, in + 20 + offset, bytes);
    name[bytes / 2] = 0;
    to_utf8(name, target, sizeof target);
    if (lstat(path, &st) == 0 && (S_ISDIR(st.st_mode) ? rmdir(path) : unlink(path)) != 0) return fail(win_error(errno, path));
    return symlink(target, path) == 0 ? ok() : fail(win_error(errno, path));
}

BOOL DeviceIoControl(void *h, uint32_t code, void *in, int in_size, void *out, uint32_t out_size, uint32_t *returned, void *overlapped)
{
    char path[PATH_MAX];
    VOLUME v;
    handle_info(h, path);
    *returned = 0;
    switch (code) {
    case FSCTL_GET_REPARSE_POINT:
        return get_reparse_point(path, out, out_size, returned);
    case FSCTL_SET_REPARSE_POINT:
        return set_reparse_point(path, in);
    case FSCTL_GET_NTFS_VOLUME_DATA: {
        if (!find_volume(path, &v)) return fail(ERROR_INVALID_FUNCTION);
        if (out_size < 96) return fail(ERROR_MORE_DATA);
        int64_t data[12] = { 0 };
        data[0] = volume_serial(&v);
        data[1] = v.size / 512;
        data[2] = v.size / 4096;
        data[3] = free_bytes(&v) / 4096;
        data[5] = 512 | 4096ll << 32; /* BytesPerSector, BytesPerCluster */
        memcpy(out, data, 96);
        *returned = 96;
        return ok();
    }
    }
    return fail(ERROR_INVALID_FUNCTION);
}

/* ---- volumes ---- */

BOOL GetVolumePathNameW(const WCHAR *name, WCHAR *buffer, uint32_t length)
{
    char path[PATH_MAX], root[PATH_MAX + 1];
    VOLUME v;
    to_path(name, path);
    if (!find_volume(path, &v)) return fail(ERROR_PATH_NOT_FOUND);
    volume_root(&v, root);
    strcat(root, "/");
    if (to_utf16(root, NULL, 0) + 1 > length) return fail(ERROR_MORE_DATA);
    to_utf16(root, buffer, length);
    return ok();
}

BOOL GetVolumeInformationW(const WCHAR *root_name, WCHAR *label, uint32_t label_size, uint32_t *serial,
                           uint32_t *max_component, uint32_t *flags, WCHAR *file_system, uint32_t file_system_size)
{
    char path[PATH_MAX];
    VOLUME v;
    to_path(root_name, path);
    if (!find_volume(path, &v)) return fail(ERROR_PATH_NOT_FOUND);
    if ((label && to_utf16(v.label, NULL, 0) + 1 > label_size) || (file_system && file_system_size < 5)) return fail(ERROR_MORE_DATA);
    if (label) to_utf16(v.label, label, label_size);
    if (file_system) to_utf16("NTFS", file_system, file_system_size);
    if (serial) *serial = (uint32_t)volume_serial(&v);
    if (max_component) *max_component = 255;
    if (flags) *flags = 0;
    return ok();
}

BOOL GetDiskFreeSpaceW(const WCHAR *root_name, uint32_t *sectors_per_cluster, uint32_t *bytes_per_sector,
                       uint32_t *free_clusters, uint32_t *total_clusters)
{
    char path[PATH_MAX];
    VOLUME v;
    to_path(root_name, path);
    if (!find_volume(path, &v)) return fail(ERROR_PATH_NOT_FOUND);
    if (sectors_per_cluster) *sectors_per_cluster = 8;
    if (bytes_per_sector) *bytes_per_sector = 512;
    if (free_clusters) *free_clusters = free_bytes(&v) / 4096;
    if (total_clusters) *total_clusters = v.size / 4096;
    return ok();
}

BOOL GetDiskFreeSpaceExW(const WCHAR *name, uint64_t *available, uint64_t *total, uint64_t *total_free)
{
    char path[PATH_MAX];
    VOLUME v;
    to_path(name, path);
    if (!find_volume(path, &v)) return fail(ERROR_PATH_NOT_FOUND);
    uint64_t free_space = free_bytes(&v);
    if (available) *available = free_space;
    if (total) *total = v.size;
    if (total_free) *total_free = free_space;
    return ok();
}

/* ---- processes, threads and privileges ---- */

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
void *GetCurrentThread(void) { return (void *)(intptr_t)-2; }
BOOL SetThreadPriority(void *thread, int priority) { return ok(); }

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = (void *)(intptr_t)4;
    return ok();
}

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, uint32_t *luid)
{
    uint32_t hash = 0;
    for (; *name; name++) hash = hash * 31 + *name;
    luid[0] = hash;
    luid[1] = 0;
    return ok();
}

/* Grants the privilege when the process runs as root; else, as Windows does, succeeds with ERROR_NOT_ALL_ASSIGNED. */
BOOL AdjustTokenPrivileges(void *token, BOOL disable_all, void *new_state, uint32_t length, void *previous, uint32_t *returned)
{
    errno = geteuid() == 0 ? 0 : ERROR_NOT_ALL_ASSIGNED;
    return 1;
}
