/*
 * Stand-in for LLHelpers.dll, the product's native helper on Windows, which is not here.
 * It has only the entry points the C# code calls, doing real I/O on a file or device path
 * with POSIX calls, and a plain stand-in for ScanGraph's quick graph (at the end). Built by
 * test.sh into bin/<Configuration>/libLLHelpers.so.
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

/* NetFSTools (OsFileSpace, WinHelpers). */
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <linux/fs.h>
#include <linux/falloc.h>

int fallocate(int fd, int mode, off_t offset, off_t len);

/* A block device reports its logical sector size and length; a file counts in 512-byte sectors. */
int GetDeviceGeometry(intptr_t h, uint32_t *sectorSize, uint64_t *sectorCount)
{
    struct stat st;
    uint64_t bytes;
    int ssz = 512;
    if (fstat((int)h, &st) != 0) return 0;
    if (S_ISBLK(st.st_mode)) {
        if (ioctl((int)h, BLKSSZGET, &ssz) != 0 || ioctl((int)h, BLKGETSIZE64, &bytes) != 0) return 0;
    } else bytes = st.st_size;
    *sectorSize = ssz;
    *sectorCount = bytes / ssz;
    return 1;
}

/* BY_HANDLE_FILE_INFORMATION; a file with fewer blocks than its length is reported sparse. */
struct file_info {
    uint32_t attributes;
    uint64_t creation, access, write;
    uint32_t volumeSerial, sizeHigh, sizeLow, links, indexHigh, indexLow;
} __attribute__((packed));

static uint64_t filetime(time_t t) { return ((uint64_t)t + 11644473600ULL) * 10000000ULL; }

int GetFileInformationByHandle(intptr_t h, struct file_info *info)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = 0x80 /* normal */ | ((uint64_t)st.st_blocks * 512 < (uint64_t)st.st_size ? 0x200 /* sparse */ : 0);
    info->creation = filetime(st.st_ctime);
    info->access = filetime(st.st_atime);
    info->write = filetime(st.st_mtime);
    info->volumeSerial = (uint32_t)st.st_dev;
    info->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    info->sizeLow = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->indexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->indexLow = (uint32_t)st.st_ino;
    return 1;
}

/* Zeroes a range by freeing its blocks, or by writing zeros where holes can't be punched. */
int WinSetZeroRange(intptr_t h, int64_t offset, int64_t length)
{
    static char zeros[65536];
    if (fallocate((int)h, FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE, offset, length) == 0) return 1;
    for (int64_t done = 0; done < length; ) {
        ssize_t n = pwrite((int)h, zeros, length - done < (int64_t)sizeof zeros ? (size_t)(length - done) : sizeof zeros, offset + done);
        if (n <= 0) return 0;
        done += n;
    }
    return 1;
}

/* NetFSTools MountPoints: the directories where partitions of a disk (paths that start with the
 * disk's device path, as /dev/sda1 for /dev/sda) are mounted, from /proc/self/mounts. */
#include <mntent.h>
#include <stdio.h>

struct mount_points { uint32_t count; char **dirs; };

void *GetDiskMountPoints(const char *devicePath)
{
    struct mount_points *mp = calloc(1, sizeof *mp);
    FILE *f = setmntent("/proc/self/mounts", "r");
    struct mntent *e;
    size_t len = strlen(devicePath);
    while (f && (e = getmntent(f))) {
        if (strncmp(e->mnt_fsname, devicePath, len) != 0) continue;
        mp->dirs = realloc(mp->dirs, (mp->count + 1) * sizeof *mp->dirs);
        mp->dirs[mp->count++] = strdup(e->mnt_dir);
    }
    if (f) endmntent(f);
    return mp;
}

void FreeDiskMountPoints(struct mount_points *mp)
{
    for (uint32_t i = 0; mp && i < mp->count; i++) free(mp->dirs[i]);
    if (mp) free(mp->dirs);
    free(mp);
}

uint32_t MountPointCount(struct mount_points *mp) { return mp->count; }

/* Returned as a new UTF-16 string, which the caller's marshaller frees. */
uint16_t *MountPoint(struct mount_points *mp, uint32_t index)
{
    if (index >= mp->count) return NULL;
    const unsigned char *s = (const unsigned char *)mp->dirs[index];
    uint16_t *out = malloc((strlen((const char *)s) + 1) * sizeof *out), *p = out;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (s[0] & 63) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (s[0] & 63) << 6 | (s[1] & 63); s += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (s[0] & 63); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; *p++ = 0xD800 | c >> 10; *p++ = 0xDC00 | (c & 1023); }
        else *p++ = c;
    }
    *p = 0;
    return out;
}

/* NetFSTools NTFSCompressedSpace: LZNT1, the NTFS compression of one compression unit.
 * The source is a run of chunks, each with a 2-byte header: bits 0-11 the chunk's data length
 * minus 1, bit 15 set when the data is compressed. A chunk stands for 4096 bytes of output;
 * a compressed chunk is groups of a flag byte and 8 items, a literal byte for a 0 bit, a
 * 16-bit back-reference for a 1 bit, whose offset/length split moves with the position in the
 * chunk. Output that no chunk covers is zero. Returns 0 when done, 1 on damaged input. */
int NTFSDecompress(uint8_t *dest, uint32_t destSize, const uint8_t *src, uint32_t srcSize)
{
    uint32_t out = 0, in = 0;
    while (in + 2 <= srcSize && out < destSize) {
        uint16_t header = src[in] | src[in + 1] << 8;
        if (header == 0) break;
        uint32_t len = (header & 0x0FFF) + 1, end = in + 2 + len, chunk = out;
        uint32_t chunkEnd = out + 4096 < destSize ? out + 4096 : destSize;
        if (end > srcSize) return 1;
        in += 2;
        if (!(header & 0x8000)) {
            if (len > chunkEnd - out) return 1;
            memcpy(dest + out, src + in, len);
            out += len;
            in = end;
        } else {
            while (in < end) {
                uint8_t flags = src[in++];
                for (int bit = 0; bit < 8 && in < end; bit++, flags >>= 1) {
                    if (!(flags & 1)) {
                        if (out >= chunkEnd) return 1;
                        dest[out++] = src[in++];
                        continue;
                    }
                    if (in + 2 > end) return 1;
                    uint16_t token = src[in] | src[in + 1] << 8;
                    in += 2;
                    uint32_t lengthMask = 0x0FFF, offsetShift = 12;
                    for (uint32_t pos = out - chunk - 1; pos >= 0x10 && out > chunk; pos >>= 1) {
                        lengthMask >>= 1;
                        offsetShift--;
                    }
                    uint32_t offset = (token >> offsetShift) + 1, length = (token & lengthMask) + 3;
                    if (offset > out - chunk || length > chunkEnd - out) return 1;
                    for (uint32_t i = 0; i < length; i++, out++) dest[out] = dest[out - offset];
                }
            }
        }
        memset(dest + out, 0, chunkEnd - out);
        out = chunkEnd;
    }
    memset(dest + out, 0, destSize - out);
    return 0;
}

/* GUILib ScanGraph: a plain stand-in for the quick graph, the native renderer the control draws
 * through. It keeps the records it is given (the current LBA, the time, the background colour)
 * and draws each as one column of a 32bpp bitmap, a bar as high as its time in ms, in its colour;
 * once the records outnumber the columns the newest fill the graph. An indented LBA change leaves
 * an empty column. No axes or labels are drawn, and the separator is not used. */
#include <time.h>

#define GRAPH_TOP 5 /* rows above the drawing rectangle, where ScanGraph draws its pointer */

struct graph_record { int64_t lba; int32_t time, background; };
struct quick_graph {
    int32_t width, height, blocks;
    uint32_t *pixels;
    struct graph_record *records;
    size_t count, capacity;
    int64_t lba;
};

static struct timespec last_data;

static struct graph_record *record_at_x(struct quick_graph *g, int x)
{
    size_t first = g->count > (size_t)g->width ? g->count - g->width : 0;
    if (x < 0 || first + x >= g->count || g->records[first + x].lba < 0) return NULL;
    return &g->records[first + x];
}

static void draw_graph(struct quick_graph *g)
{
    int32_t rows = g->height > GRAPH_TOP ? g->height - GRAPH_TOP : 0;
    for (int32_t x = 0; x < g->width; x++) {
        struct graph_record *r = record_at_x(g, x);
        for (int32_t y = 0; y < g->height; y++)
            g->pixels[(size_t)y * g->width + x] =
                r && y >= g->height - (r->time < rows ? r->time : rows) ? 0xFF000000u | r->background : 0xFF000000u;
    }
}

static void add_record(struct quick_graph *g, int64_t lba, int32_t time, int32_t background)
{
    if (g->count == g->capacity) {
        g->capacity = g->capacity ? g->capacity * 2 : 1024;
        g->records = realloc(g->records, g->capacity * sizeof *g->records);
    }
    g->records[g->count++] = (struct graph_record){ lba, time, background };
    draw_graph(g);
}

void ResizeQuickGraph(struct quick_graph *g, int32_t width, int32_t height, int32_t *finalWidth, int32_t *finalHeight)
{
    free(g->pixels);
    g->width = width > 0 ? width : 0;
    g->height = height > 0 ? height : 0;
    g->pixels = calloc((size_t)g->width * g->height + 1, sizeof *g->pixels);
    draw_graph(g);
    *finalWidth = g->width;
    *finalHeight = g->height;
}

struct quick_graph *CreateQuickGraph(int32_t width, int32_t height, int32_t blocksInBar)
{
    struct quick_graph *g = calloc(1, sizeof *g);
    int32_t w, h;
    g->blocks = blocksInBar;
    ResizeQuickGraph(g, width, height, &w, &h);
    return g;
}

void DeleteQuickGraph(struct quick_graph *g, int dropCriticalSection)
{
    free(g->pixels);
    free(g->records);
    free(g);
}

void SetNumberGroupSeparator(struct quick_graph *g, const char *separator) { }

uint32_t *GetBitmapPointer(struct quick_graph *g, int32_t *width, int32_t *height)
{
    *width = g->width;
    *height = g->height;
    return g->pixels;
}

void GetGraphDrawingRect(struct quick_graph *g, int32_t *x, int32_t *y, int32_t *width, int32_t *height)
{
    *x = 0;
    *y = GRAPH_TOP;
    *width = g->width;
    *height = g->height > GRAPH_TOP ? g->height - GRAPH_TOP : 0;
}

/* Each change is drawn at once, so no job waits here. */
void DoAllJobs(void) { }

/* -1 for both where the column holds no record. */
void GetDataFromX(struct quick_graph *g, int32_t x, int64_t *lba, int32_t *timeMs)
{
    struct graph_record *r = record_at_x(g, x);
    *lba = r ? r->lba : -1;
    *timeMs = r ? r->time : -1;
}

int64_t GetHeadColourFromCoords(struct quick_graph *g, int32_t x)
{
    struct graph_record *r = record_at_x(g, x);
    return r ? r->background : -1;
}

/* A record for the blocks at the current LBA, which then moves on past them. */
void OnNewData(struct quick_graph *g, int32_t timeMs, int32_t background)
{
    clock_gettime(CLOCK_MONOTONIC, &last_data);
    add_record(g, g->lba, timeMs, background);
    g->lba += g->blocks;
}

void ChangeLBA(struct quick_graph *g, int64_t lba, int makeIndent)
{
    g->lba = lba;
    if (makeIndent) add_record(g, -1, 0, 0);
}

/* Nothing runs in the background here, so there is nothing to stop. */
void StopGraph(struct quick_graph *g) { }

/* Milliseconds since the last data reached any graph. */
int64_t GetLastWaitReadyTimeDelta(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - last_data.tv_sec) * 1000 + (now.tv_nsec - last_data.tv_nsec) / 1000000;
}
