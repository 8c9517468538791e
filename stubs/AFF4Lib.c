/*
 * AFF4Lib.c - a stand-in for the native AFF4Lib.dll that Aff4/Aff4Adapter.cs calls,
 * built as libAFF4Lib.so (Mono finds it through Aff4/Aff4.dll.config).
 *
 * It is NOT an AFF4 library: a real AFF4 container is a ZIP with RDF turtle metadata and
 * compressed chunks. This stand-in keeps the same things in its own plain container file:
 * the image stream (data and gaps), the metadata and the image stream hashes, and reads them
 * back. Data is stored as written, whatever the compression level; the level is kept in
 * the metadata.
 *
 * The container is a log, written through the caller's read/write/size callbacks:
 *   header: "AFF4STUB" + uint32 version + uint32 0
 *   records: int32 type, int32 0, int64 offset, int64 length, then the payload
 *     DATA: length bytes of the stream at offset      GAP: length zero bytes at offset, no payload
 *     META: the metadata, length bytes                HASH: the hashes, length bytes
 * A later record wins over an earlier one, so overwriting and going on writing an existing
 * container (OpenLastSegment) append records. Strings are UTF-16 as uint32 count + units.
 *
 * It also serves the three kernel32 file calls that Aff4Adapter makes (Mono passes a
 * SafeFileHandle as its file descriptor).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int64_t (*io_fn)(void *buffer, int64_t length, int64_t offset);
typedef int64_t (*size_fn)(void);
typedef uint16_t wchar16;

#define NSTR_META 8
#define NSTR_HASH 5

/* Aff4Metadata and Aff4ImageStreamHashes in Aff4Adapter, field for field. */
typedef struct {
    wchar16 *text[NSTR_META];
    int32_t sector_size;
    int64_t sector_count;
    int32_t compression_level;
} Aff4Metadata;

typedef struct {
    wchar16 *text[NSTR_HASH];
} Aff4ImageStreamHashes;

enum { REC_DATA = 1, REC_GAP = 2, REC_META = 3, REC_HASH = 4 };

static const char MAGIC[8] = { 'A', 'F', 'F', '4', 'S', 'T', 'U', 'B' };
#define HEADER_SIZE 16
#define RECORD_SIZE 24

/* One piece of the stream: file_offset < 0 is a gap. Kept sorted by stream offset. */
typedef struct {
    int64_t offset, length, file_offset;
} Extent;

typedef struct {
    io_fn read, write;
    size_fn size;
    int64_t end;          /* where the next record goes */
    int writable;
    Extent *extents;
    size_t count, capacity;
    Aff4Metadata metadata;
    Aff4ImageStreamHashes hashes;
} Stream;

static size_t wlen(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static wchar16 *wcopy(const wchar16 *s, size_t n)
{
    if (n == 0)
        return NULL;
    wchar16 *r = malloc((n + 1) * sizeof(wchar16));
    memcpy(r, s, n * sizeof(wchar16));
    r[n] = 0;
    return r;
}

static void free_texts(wchar16 **texts, int count)
{
    for (int i = 0; i < count; i++) {
        free(texts[i]);
        texts[i] = NULL;
    }
}

/* ---- the extent map ---- */

static void insert_extent(Stream *s, size_t at, Extent e)
{
    memmove(&s->extents[at + 1], &s->extents[at], (s->count - at) * sizeof(Extent));
    s->extents[at] = e;
    s->count++;
}

/* Maps [offset, offset+length) to file_offset (or a gap), cutting what it covers. */
static void map_range(Stream *s, int64_t offset, int64_t length, int64_t file_offset)
{
    int64_t end = offset + length;
    size_t i = 0;
    if (length <= 0)
        return;
    if (s->count + 2 > s->capacity) {   /* a range can split one extent in three */
        s->capacity = s->capacity ? s->capacity * 2 : 64;
        s->extents = realloc(s->extents, s->capacity * sizeof(Extent));
    }
    while (i < s->count && s->extents[i].offset + s->extents[i].length <= offset)
        i++;
    if (i < s->count && s->extents[i].offset < offset) {
        Extent head = s->extents[i];
        Extent *cur = &s->extents[i];
        int64_t cut = offset - head.offset;
        head.length = cut;
        cur->offset += cut;
        cur->length -= cut;
        if (cur->file_offset >= 0)
            cur->file_offset += cut;
        insert_extent(s, i, head);
        i++;
    }
    size_t first = i;
    while (i < s->count && s->extents[i].offset + s->extents[i].length <= end)
        i++;
    if (i < s->count && s->extents[i].offset < end) {
        Extent *cur = &s->extents[i];
        int64_t cut = end - cur->offset;
        cur->offset += cut;
        cur->length -= cut;
        if (cur->file_offset >= 0)
            cur->file_offset += cut;
    }
    memmove(&s->extents[first + 1], &s->extents[i], (s->count - i) * sizeof(Extent));
    s->count = s->count - (i - first) + 1;
    s->extents[first] = (Extent){ offset, length, file_offset };
}

/* ---- container I/O through the callbacks ---- */

static int write_all(Stream *s, const void *buf, int64_t length, int64_t offset)
{
    return s->write((void *)buf, length, offset) == length;
}

static int read_all(Stream *s, void *buf, int64_t length, int64_t offset)
{
    while (length > 0) {
        int64_t n = s->read(buf, length, offset);
        if (n <= 0)
            return 0;
        buf = (char *)buf + n;
        length -= n;
        offset += n;
    }
    return 1;
}

static int append_record(Stream *s, int32_t type, int64_t offset, int64_t length, const void *payload)
{
    unsigned char rec[RECORD_SIZE] = { 0 };
    memcpy(rec, &type, 4);
    memcpy(rec + 8, &offset, 8);
    memcpy(rec + 16, &length, 8);
    if (!write_all(s, rec, RECORD_SIZE, s->end))
        return 0;
    if (payload && !write_all(s, payload, length, s->end + RECORD_SIZE))
        return 0;
    s->end += RECORD_SIZE + (payload ? length : 0);
    return 1;
}

static size_t pack_texts(unsigned char *out, wchar16 *const *texts, int count)
{
    size_t at = 0;
    for (int i = 0; i < count; i++) {
        uint32_t n = (uint32_t)wlen(texts[i]);
        if (out) {
            memcpy(out + at, &n, 4);
            memcpy(out + at + 4, texts[i], n * sizeof(wchar16));
        }
        at += 4 + n * sizeof(wchar16);
    }
    return at;
}

static int unpack_texts(const unsigned char **at, const unsigned char *end, wchar16 **texts, int count)
{
    free_texts(texts, count);
    for (int i = 0; i < count; i++) {
        uint32_t n;
        if (end - *at < 4)
            return 0;
        memcpy(&n, *at, 4);
        *at += 4;
        if ((size_t)(end - *at) < (size_t)n * sizeof(wchar16))
            return 0;
        wchar16 *t = n ? malloc((n + 1) * sizeof(wchar16)) : NULL;
        if (t) {
            memcpy(t, *at, n * sizeof(wchar16));
            t[n] = 0;
        }
        texts[i] = t;
        *at += n * sizeof(wchar16);
    }
    return 1;
}

static int write_metadata(Stream *s)
{
    Aff4Metadata *m = &s->metadata;
    size_t n = pack_texts(NULL, m->text, NSTR_META) + 16;
    unsigned char *p = malloc(n);
    size_t at = pack_texts(p, m->text, NSTR_META);
    memcpy(p + at, &m->sector_size, 4);
    memcpy(p + at + 4, &m->sector_count, 8);
    memcpy(p + at + 12, &m->compression_level, 4);
    int ok = append_record(s, REC_META, 0, (int64_t)n, p);
    free(p);
    return ok;
}

static int load_record(Stream *s, int32_t type, int64_t length, int64_t at)
{
    unsigned char *p = malloc(length ? length : 1);
    const unsigned char *cur = p, *end = p + length;
    int ok = read_all(s, p, length, at);
    if (ok && type == REC_META) {
        ok = unpack_texts(&cur, end, s->metadata.text, NSTR_META) && end - cur == 16;
        if (ok) {
            memcpy(&s->metadata.sector_size, cur, 4);
            memcpy(&s->metadata.sector_count, cur + 4, 8);
            memcpy(&s->metadata.compression_level, cur + 12, 4);
        }
    } else if (ok) {
        ok = unpack_texts(&cur, end, s->hashes.text, NSTR_HASH);
    }
    free(p);
    return ok;
}

static Stream *new_stream(io_fn read, io_fn write, size_fn size)
{
    Stream *s = calloc(1, sizeof(Stream));
    s->read = read;
    s->write = write;
    s->size = size;
    return s;
}

void Close(Stream *s);

/* ---- the entry points ---- */

Stream *CreateAFF4(io_fn read, io_fn write, size_fn size, const Aff4Metadata *metadata)
{
    Stream *s = new_stream(read, write, size);
    unsigned char header[HEADER_SIZE] = { 0 };
    uint32_t version = 1;
    memcpy(header, MAGIC, 8);
    memcpy(header + 8, &version, 4);
    for (int i = 0; i < NSTR_META; i++)
        s->metadata.text[i] = wcopy(metadata->text[i], wlen(metadata->text[i]));
    s->metadata.sector_size = metadata->sector_size;
    s->metadata.sector_count = metadata->sector_count;
    s->metadata.compression_level = metadata->compression_level;
    s->writable = 1;
    if (!write_all(s, header, HEADER_SIZE, 0)) {
        Close(s);
        return NULL;
    }
    s->end = HEADER_SIZE;
    if (!write_metadata(s)) {
        Close(s);
        return NULL;
    }
    return s;
}

Stream *OpenAFF4(io_fn read, io_fn write, size_fn size)
{
    Stream *s = new_stream(read, write, size);
    unsigned char header[HEADER_SIZE];
    int64_t file_size = size();
    int has_metadata = 0;
    if (file_size < HEADER_SIZE || !read_all(s, header, HEADER_SIZE, 0) || memcmp(header, MAGIC, 8) != 0) {
        Close(s);
        return NULL;
    }
    s->end = HEADER_SIZE;
    /* Records are read up to the end of the file or to the first one cut short. */
    while (s->end + RECORD_SIZE <= file_size) {
        unsigned char rec[RECORD_SIZE];
        int32_t type;
        int64_t offset, length, payload;
        if (!read_all(s, rec, RECORD_SIZE, s->end))
            break;
        memcpy(&type, rec, 4);
        memcpy(&offset, rec + 8, 8);
        memcpy(&length, rec + 16, 8);
        payload = type == REC_GAP ? 0 : length;
        if (type < REC_DATA || type > REC_HASH || length < 0 || s->end + RECORD_SIZE + payload > file_size)
            break;
        if (type == REC_DATA || type == REC_GAP)
            map_range(s, offset, length, type == REC_DATA ? s->end + RECORD_SIZE : -1);
        else if (!load_record(s, type, length, s->end + RECORD_SIZE))
            break;
        else if (type == REC_META)
            has_metadata = 1;
        s->end += RECORD_SIZE + payload;
    }
    if (!has_metadata) {
        Close(s);
        return NULL;
    }
    return s;
}

int64_t Size(Stream *s)
{
    if (s->count == 0)
        return 0;
    return s->extents[s->count - 1].offset + s->extents[s->count - 1].length;
}

int64_t Read(Stream *s, void *buffer, int64_t length, int64_t offset)
{
    int64_t size = Size(s), done = 0;
    if (offset < 0 || length < 0)
        return -1;
    if (offset >= size)
        return 0;
    if (length > size - offset)
        length = size - offset;
    memset(buffer, 0, length);
    for (size_t i = 0; i < s->count && done >= 0; i++) {
        Extent *e = &s->extents[i];
        int64_t from = e->offset > offset ? e->offset : offset;
        int64_t to = e->offset + e->length < offset + length ? e->offset + e->length : offset + length;
        if (from >= to || e->file_offset < 0)
            continue;
        if (!read_all(s, (char *)buffer + (from - offset), to - from, e->file_offset + (from - e->offset)))
            done = -1;
    }
    return done < 0 ? -1 : length;
}

int64_t Write(Stream *s, const void *buffer, int64_t length, int64_t offset)
{
    if (!s->writable || offset < 0 || length < 0)
        return -1;
    if (!append_record(s, REC_DATA, offset, length, buffer))
        return -1;
    map_range(s, offset, length, s->end - length);
    return length;
}

int64_t WriteGap(Stream *s, int64_t length, int64_t offset)
{
    if (!s->writable || offset < 0 || length < 0)
        return -1;
    if (!append_record(s, REC_GAP, offset, length, NULL))
        return -1;
    map_range(s, offset, length, -1);
    return length;
}

/* Goes on writing an opened container: new records follow the last whole one. */
int64_t OpenLastSegment(Stream *s)
{
    s->writable = 1;
    return s->end;
}

void ReadMetaData(Stream *s, Aff4Metadata *metadata, Aff4ImageStreamHashes *hashes)
{
    *metadata = s->metadata;
    *hashes = s->hashes;
}

void SetImageStreamHashes(Stream *s, const Aff4ImageStreamHashes *hashes)
{
    unsigned char *p;
    size_t n;
    free_texts(s->hashes.text, NSTR_HASH);
    for (int i = 0; i < NSTR_HASH; i++)
        s->hashes.text[i] = wcopy(hashes->text[i], wlen(hashes->text[i]));
    n = pack_texts(NULL, s->hashes.text, NSTR_HASH);
    p = malloc(n);
    pack_texts(p, s->hashes.text, NSTR_HASH);
    append_record(s, REC_HASH, 0, (int64_t)n, p);
    free(p);
}

/* The strings handed out by ReadMetaData belong to the stream and go with it. */
void Close(Stream *s)
{
    if (!s)
        return;
    free_texts(s->metadata.text, NSTR_META);
    free_texts(s->hashes.text, NSTR_HASH);
    free(s->extents);
    free(s);
}

/* ---- kernel32 file calls, on a file descriptor ---- */

int32_t SetFilePointerEx(intptr_t file, int64_t distance, int64_t *new_pointer, uint32_t move_method)
{
    off_t r = lseek((int)file, distance, (int)move_method);   /* FILE_BEGIN/CURRENT/END = SEEK_SET/CUR/END */
    if (new_pointer)
        *new_pointer = r;
    return r >= 0;
}

int32_t ReadFile(intptr_t file, void *buffer, int32_t length, int32_t *read_length, void *overlapped)
{
    int32_t done = 0;
    while (done < length) {
        ssize_t n = read((int)file, (char *)buffer + done, length - done);
        if (n < 0)
            return 0;
        if (n == 0)
            break;
        done += (int32_t)n;
    }
    *read_length = done;
    return 1;
}

int32_t WriteFile(intptr_t file, const void *buffer, int32_t length, int32_t *written, void *overlapped)
{
    int32_t done = 0;
    while (done < length) {
        ssize_t n = write((int)file, (const char *)buffer + done, length - done);
        if (n < 0)
            return 0;
        done += (int32_t)n;
    }
    *written = done;
    return 1;
}
