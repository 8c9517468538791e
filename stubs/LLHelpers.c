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
