/* Stand-in for the kernel32.dll entry points the code calls, which do not exist under Mono on
 * Linux; mapped by a dllmap (os="!windows") in the calling assembly's config.
 * GetShortPathName: the path itself, as Windows gives where no short name exists.
 * MoveFileExW: move now (copy and delete across devices), or queue the operation in
 * $STANDIN_WINDOWS/PendingFileRenameOperations ("source|destination", empty for a delete). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183

static void set_error(int code) { errno = code; }

int GetShortPathNameA(const char *longPath, char *shortPath, int size)
{
    struct stat st;
    int length;
    if (longPath == NULL || stat(longPath, &st) != 0) { set_error(ERROR_FILE_NOT_FOUND); return 0; }
    length = (int)strlen(longPath);
    if (length + 1 > size) return length + 1;
    memcpy(shortPath, longPath, (size_t)length + 1);
    return length;
}

/* UTF-16 to UTF-8 (basic plane and surrogate pairs); the result is malloc'd. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    char *out;
    if (s == NULL) return NULL;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++) {
        uint32_t c = s[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++k] - 0xDC00);
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = (char)(0xC0 | (c >> 6)); out[i++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[i++] = (char)(0xE0 | (c >> 12)); out[i++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[i++] = (char)(0x80 | (c & 0x3F)); }
        else { out[i++] = (char)(0xF0 | (c >> 18)); out[i++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[i++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[i++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[i] = 0;
    return out;
}

static int copy_file(const char *from, const char *to)
{
    char buffer[65536];
    size_t n;
    int ok = 1;
    FILE *in = fopen(from, "rb"), *out;
    if (in == NULL) return 0;
    out = fopen(to, "wb");
    if (out == NULL) { fclose(in); return 0; }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        if (fwrite(buffer, 1, n, out) != n) { ok = 0; break; }
    fclose(in);
    if (fclose(out) != 0) ok = 0;
    return ok;
}

static int move_file(const char *from, const char *to, int flags)
{
    struct stat st;
    if (to == NULL) return unlink(from) == 0 || rmdir(from) == 0;
    if (stat(to, &st) == 0 && !(flags & MOVEFILE_REPLACE_EXISTING)) { set_error(ERROR_ALREADY_EXISTS); return 0; }
    if (rename(from, to) == 0) return 1;
    if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED)) return copy_file(from, to) && unlink(from) == 0;
    set_error(ERROR_ACCESS_DENIED);
    return 0;
}

static int queue_operation(const char *from, const char *to)
{
    const char *root = getenv("STANDIN_WINDOWS");
    char path[4096];
    FILE *f;
    snprintf(path, sizeof path, "%s/PendingFileRenameOperations", root ? root : ".");
    f = fopen(path, "a");
    if (f == NULL) { set_error(ERROR_ACCESS_DENIED); return 0; }
    fprintf(f, "%s|%s\n", from, to ? to : "");
    return fclose(f) == 0;
}

int MoveFileExW(const uint16_t *existing, const uint16_t *newName, int flags)
{
    struct stat st;
    char *from = utf8(existing), *to = utf8(newName);
    int ok;
    if (from == NULL || stat(from, &st) != 0) { free(from); free(to); set_error(ERROR_FILE_NOT_FOUND); return 0; }
    ok = (flags & MOVEFILE_DELAY_UNTIL_REBOOT) ? queue_operation(from, to) : move_file(from, to, flags);
    free(from);
    free(to);
    return ok;
}
