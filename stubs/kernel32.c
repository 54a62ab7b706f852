/*
 * Stand-in for kernel32.dll on Linux/Mono (not the real Windows API).
 * Mono maps "kernel32.dll" to the runtime itself, which lacks these entries; Launcher.exe.config
 * sends them here. Only the four entries the launcher imports:
 *   MoveFileExW                 (State/AtomicFile.cs)    rename, '\' read as a separator
 *   OpenProcess, CloseHandle,
 *   QueryFullProcessImageName   (Game/GameLauncher.cs)   image path from /proc/<pid>/exe
 * Errors are returned as Win32 codes through errno, which Mono keeps for SetLastError.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2

typedef uint16_t wchar16;

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return 2;   /* ERROR_FILE_NOT_FOUND */
    case EACCES: case EPERM: case EROFS: return 5;   /* ERROR_ACCESS_DENIED */
    case EBUSY: case ETXTBSY: return 32;  /* ERROR_SHARING_VIOLATION */
    case EXDEV: return 17;                 /* ERROR_NOT_SAME_DEVICE */
    case EEXIST: return 183;               /* ERROR_ALREADY_EXISTS */
    case ENOSPC: return 112;               /* ERROR_DISK_FULL */
    case EINVAL: return 87;                /* ERROR_INVALID_PARAMETER */
    default: return 31;                    /* ERROR_GEN_FAILURE */
    }
}

static int fail(int win32)
{
    errno = win32;
    return 0;
}

/* UTF-16 -> UTF-8, with '\' turned into '/'. */
static char *to_path(const wchar16 *w)
{
    size_t n = 0, i = 0, o = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    if (!s) return NULL;
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00);
            i++;
        }
        if (c == '\\') c = '/';
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = 0xC0 | (c >> 6); s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | (c >> 12); s[o++] = 0x80 | ((c >> 6) & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s = realloc(s, n * 3 + 2); s[o++] = 0xF0 | (c >> 18); s[o++] = 0x80 | ((c >> 12) & 0x3F); s[o++] = 0x80 | ((c >> 6) & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

static int copy_file(const char *src, const char *dst)
{
    char buf[65536];
    ssize_t r;
    int in = open(src, O_RDONLY), out;
    if (in < 0) return -1;
    out = open(dst, O_WRONLY | O_CREAT | O_TRUNC, 0644);
    if (out < 0) { close(in); return -1; }
    while ((r = read(in, buf, sizeof buf)) > 0) {
        if (write(out, buf, (size_t)r) != r) { close(in); close(out); return -1; }
    }
    fsync(out);
    close(in);
    if (close(out) != 0 || r < 0) return -1;
    return unlink(src);
}

int MoveFileExW(const wchar16 *existing, const wchar16 *target, uint32_t flags)
{
    char *src, *dst;
    int ok = 1, err = 0;
    struct stat st;
    if (!existing || !target) return fail(87);
    src = to_path(existing);
    dst = to_path(target);
    if (!src || !dst) { free(src); free(dst); return fail(8); }
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(dst, &st) == 0) {
        ok = 0; err = 183;
    } else if (rename(src, dst) != 0) {
        if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED)) {
            if (copy_file(src, dst) != 0) { ok = 0; err = win32_error(errno); }
        } else {
            ok = 0; err = win32_error(errno);
        }
    }
    free(src);
    free(dst);
    if (!ok) return fail(err);
    errno = 0;
    return 1;
}

/* A handle is the pid itself, valid while /proc/<pid> exists. */
void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char path[64];
    struct stat st;
    (void)access; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || stat(path, &st) != 0) { errno = 87; return NULL; }
    return (void *)(intptr_t)pid;
}

int CloseHandle(void *h)
{
    if (!h) return fail(6);  /* ERROR_INVALID_HANDLE */
    return 1;
}

int QueryFullProcessImageName(void *h, uint32_t flags, wchar16 *buffer, int *size)
{
    char link[64], target[PATH_MAX];
    ssize_t n, i;
    (void)flags;
    if (!h || !buffer || !size) return fail(87);
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)h);
    n = readlink(link, target, sizeof target - 1);
    if (n < 0) return fail(win32_error(errno));
    target[n] = 0;
    /* Paths from /proc are ASCII in practice; other bytes are copied as Latin-1. */
    if (n + 1 > *size) return fail(122);  /* ERROR_INSUFFICIENT_BUFFER */
    for (i = 0; i < n; i++) buffer[i] = (unsigned char)target[i];
    buffer[n] = 0;
    *size = (int)n;
    return 1;
}

int QueryFullProcessImageNameW(void *h, uint32_t flags, wchar16 *buffer, int *size)
{
    return QueryFullProcessImageName(h, flags, buffer, size);
}
