/*
 * Stand-in for LLHelpers.dll, the product's native helper on Windows, which is not here.
 * It has only the entry points the C# code calls, doing real I/O on a file or device path
 * with POSIX calls. Built by test.sh into bin/<Configuration>/libLLHelpers.so.
 */
#define _FILE_OFFSET_BITS 64
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/types.h>

/* Mono hands CharSet.Unicode strings over as UTF-16; paths here are UTF-8. */
static char *utf8_path(const uint16_t *name)
{
    size_t n = 0;
    while (name[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

/* A handle is the descriptor; -1 is the failed open that the callers test for. */
static intptr_t open_path(const uint16_t *name, int flags)
{
    char *path = utf8_path(name);
    int fd = open(path, flags, 0644);
    free(path);
    return fd;
}

intptr_t OpenDeviceWRW(const uint16_t *name) { return open_path(name, O_RDWR | O_CREAT); }

intptr_t OpenDeviceWRO(const uint16_t *name) { return open_path(name, O_RDONLY); }

int CloseDevice(intptr_t h) { return close((int)h) == 0; }

static int transfer(intptr_t h, uint64_t start, uint32_t count, uint32_t size, char *buf, int write)
{
    size_t total = (size_t)count * size, done = 0;
    off_t pos = (off_t)(start * size);
    while (done < total) {
        ssize_t n = write ? pwrite((int)h, buf + done, total - done, pos + done)
                          : pread((int)h, buf + done, total - done, pos + done);
        if (n <= 0) return 0;
        done += n;
    }
    return 1;
}

int ReadDevice(intptr_t h, uint64_t startSector, uint32_t sectorCount, uint32_t sectorSize, void *dst)
{
    return transfer(h, startSector, sectorCount, sectorSize, dst, 0);
}

int WriteDevice(intptr_t h, uint64_t startSector, uint32_t sectorCount, uint32_t sectorSize, void *src)
{
    return transfer(h, startSector, sectorCount, sectorSize, src, 1);
}

/* lseek gives the size of a block device as well as of a file. */
int WinGetFileSizeEx(intptr_t h, int64_t *size)
{
    off_t end = lseek((int)h, 0, SEEK_END);
    if (end < 0) return 0;
    *size = end;
    return 1;
}

int FlushDevice(intptr_t h) { return fsync((int)h) == 0; }
