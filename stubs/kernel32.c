/*
 * Stand-in for Windows' kernel32.dll on Linux, built into libkernel32.so by stubs.targets.
 * Exports only the functions NativeMethods calls. Strings arrive as UTF-16 (CharSet.Unicode).
 */
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static size_t wide_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* Converts a 0-terminated UTF-16 string to a new UTF-8 string; NULL on failure. */
static char *to_utf8(const uint16_t *s)
{
    size_t in_left = wide_length(s) * 2, out_left = in_left * 2 + 1;
    char *out = malloc(out_left), *in = (char *)s, *end = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    if (!out || cd == (iconv_t)-1 || iconv(cd, &in, &in_left, &end, &out_left) == (size_t)-1) {
        free(out);
        out = NULL;
    } else {
        *end = 0;
    }
    if (cd != (iconv_t)-1) iconv_close(cd);
    return out;
}

void *LoadLibrary(const uint16_t *file_name)
{
    char *path = to_utf8(file_name);
    void *module = path ? dlopen(path, RTLD_NOW | RTLD_GLOBAL) : NULL;
    free(path);
    return module;
}

/* A Linux file system has no 8.3 names: a path that exists is its own long and short form. */
static uint32_t same_path(const uint16_t *path, uint16_t *buffer, uint32_t size)
{
    char *utf8 = to_utf8(path);
    int exists = utf8 && access(utf8, F_OK) == 0;
    size_t length = wide_length(path);
    free(utf8);
    if (!exists) {
        errno = ENOENT;
        return 0;
    }
    if (length >= size) return (uint32_t)length + 1;
    memmove(buffer, path, (length + 1) * 2);
    return (uint32_t)length;
}

uint32_t GetLongPathName(const uint16_t *short_path, uint16_t *long_path, uint32_t size)
{
    return same_path(short_path, long_path, size);
}

uint32_t GetShortPathName(const uint16_t *long_path, uint16_t *short_path, uint32_t size)
{
    return same_path(long_path, short_path, size);
}
