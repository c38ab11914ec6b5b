/* Stand-in for the GSF library (libgsf.so): gsfOpen, gsfWrite, gsfRead, gsfSeek, gsfClose and
 * gsfGetNumberRecords, on its own simple record format (shared/design.md). All numbers big-endian;
 * each record is a uint32 payload size, a uint32 record id and the payload. The records struct is
 * the 32-bit layout: every pointer in it is a 4-byte int. Memory handed back comes from the crt
 * stand-in's low heap. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *AllocateMemory(uint32_t size);
void FreeMemory(void *block);

enum { PING = 2, SVP = 3, COMMENT = 6, MAX_FILES = 16 };

/* Offsets in t_gsfRecords (the context's offsets less 8). */
#define PING_TIME 96
#define PING_LAT 112
#define PING_LON 120
#define PING_BEAMS 128
#define PING_HEADING 152
#define SCALE_COUNT 200
#define SCALE(id) (208 + 24 * ((id) - 1))
#define ARRAY(k) (688 + 4 * (k))
#define SVP_OBSERVATION 1288
#define SVP_APPLICATION 1304
#define SVP_LAT 1320
#define SVP_POINTS 1336
#define SVP_DEPTH 1340
#define SVP_SPEED 1344
#define COMMENT_TIME 2936
#define COMMENT_LENGTH 2952
#define COMMENT_TEXT 2956
#define DATA_RECORD_ID 8
#define DATA_RECORD_NUMBER 12

/* The array subrecords that are stored: id, its array's index in the records, width, signed. */
static const struct { int id, k, width, is_signed; } subrecords[] = {
    { 1, 0, 2, 0 }, { 2, 2, 2, 1 }, { 3, 3, 2, 1 }, { 4, 4, 2, 0 }, { 5, 5, 2, 1 },
    { 6, 6, 1, 1 }, { 9, 9, 1, 0 }, { 16, 15, 1, 0 }, { 18, 17, 2, 0 },
};
#define NSUB (int)(sizeof subrecords / sizeof subrecords[0])

typedef struct {
    FILE *f;
    void *arrays[NSUB];
    void *svp_depth, *svp_speed;
    char *comment;
} gsf_file;

static gsf_file files[MAX_FILES];

#define AT(p, off, type) (*(type *)((char *)(p) + (off)))
#define POINTER(p, off) ((void *)(uintptr_t)(uint32_t)AT(p, off, int32_t))

static gsf_file *file_of(int handle)
{
    return handle >= 1 && handle <= MAX_FILES && files[handle - 1].f ? &files[handle - 1] : NULL;
}

/* A growing big-endian payload. */
typedef struct { unsigned char *data; size_t size, cap; } payload;

static void put(payload *p, uint64_t value, int bytes)
{
    if (p->size + bytes > p->cap) {
        p->cap = p->cap ? 2 * p->cap + bytes : 256;
        p->data = realloc(p->data, p->cap);
    }
    for (int i = bytes - 1; i >= 0; i--) p->data[p->size++] = (unsigned char)(value >> (8 * i));
}

static void put_double(payload *p, double value)
{
    uint64_t bits;
    memcpy(&bits, &value, 8);
    put(p, bits, 8);
}

static void put_time(payload *p, void *rec, int off)
{
    put(p, (uint64_t)AT(rec, off, int64_t), 8);
    put(p, (uint32_t)AT(rec, off + 8, int32_t), 4);
}

static uint64_t get(const unsigned char **q, int bytes)
{
    uint64_t value = 0;
    for (int i = 0; i < bytes; i++) value = value << 8 | *(*q)++;
    return value;
}

static double get_double(const unsigned char **q)
{
    uint64_t bits = get(q, 8);
    double value;
    memcpy(&value, &bits, 8);
    return value;
}

static void get_time(const unsigned char **q, void *rec, int off)
{
    AT(rec, off, int64_t) = (int64_t)get(q, 8);
    AT(rec, off + 8, int32_t) = (int32_t)get(q, 4);
}

static void put_header(unsigned char *header, uint32_t size, uint32_t id)
{
    for (int i = 0; i < 4; i++) {
        header[i] = (unsigned char)(size >> (24 - 8 * i));
        header[4 + i] = (unsigned char)(id >> (24 - 8 * i));
    }
}

static void put_ping(payload *p, void *rec)
{
    int beams = AT(rec, PING_BEAMS, int16_t);
    put_time(p, rec, PING_TIME);
    put_double(p, AT(rec, PING_LAT, double));
    put_double(p, AT(rec, PING_LON, double));
    put(p, (uint16_t)beams, 2);
    for (int i = 0; i < 4; i++) put_double(p, AT(rec, PING_HEADING + 8 * i, double));
    int count = 0;
    for (int s = 0; s < NSUB; s++) count += POINTER(rec, ARRAY(subrecords[s].k)) != NULL;
    put(p, (uint64_t)count, 1);
    for (int s = 0; s < NSUB; s++) {
        void *array = POINTER(rec, ARRAY(subrecords[s].k));
        if (!array) continue;
        int id = subrecords[s].id, width = subrecords[s].width;
        double multiplier = id == 16 ? 1.0 : AT(rec, SCALE(id) + 8, double);
        double offset = id == 16 ? 0.0 : AT(rec, SCALE(id) + 16, double);
        double low = subrecords[s].is_signed ? -ldexp(1, 8 * width - 1) : 0;
        double high = subrecords[s].is_signed ? ldexp(1, 8 * width - 1) - 1 : ldexp(1, 8 * width) - 1;
        put(p, (uint64_t)id, 1);
        put(p, (uint64_t)width, 1);
        put_double(p, multiplier);
        put_double(p, offset);
        for (int b = 0; b < beams; b++) {
            double stored = id == 16 ? ((unsigned char *)array)[b] : round((((double *)array)[b] + offset) * multiplier);
            stored = stored < low ? low : stored > high ? high : stored;
            put(p, (uint64_t)(int64_t)stored, width);
        }
    }
}

int gsfOpen(const char *fileName, int mode, int *handle)
{
    for (int i = 0; i < MAX_FILES; i++) {
        if (files[i].f) continue;
        files[i].f = fopen(fileName, mode == 1 ? "w+b" : "rb");
        if (!files[i].f) return -1;
        *handle = i + 1;
        return 0;
    }
    return -1;
}

int gsfWrite(int handle, void *dataId, void *rec)
{
    gsf_file *g = file_of(handle);
    int id = AT(dataId, DATA_RECORD_ID, int32_t);
    if (!g || (id != PING && id != SVP && id != COMMENT)) return -1;
    payload p = { 0 };
    if (id == COMMENT) {
        int length = AT(rec, COMMENT_LENGTH, int32_t);
        put_time(&p, rec, COMMENT_TIME);
        put(&p, (uint32_t)length, 4);
        const char *text = POINTER(rec, COMMENT_TEXT);
        for (int i = 0; i < length; i++) put(&p, (unsigned char)text[i], 1);
    } else if (id == SVP) {
        int n = AT(rec, SVP_POINTS, int32_t);
        put_time(&p, rec, SVP_OBSERVATION);
        put_time(&p, rec, SVP_APPLICATION);
        put_double(&p, AT(rec, SVP_LAT, double));
        put_double(&p, AT(rec, SVP_LAT + 8, double));
        put(&p, (uint32_t)n, 4);
        for (int i = 0; i < n; i++) put_double(&p, ((double *)POINTER(rec, SVP_DEPTH))[i]);
        for (int i = 0; i < n; i++) put_double(&p, ((double *)POINTER(rec, SVP_SPEED))[i]);
    } else {
        put_ping(&p, rec);
    }
    unsigned char header[8];
    put_header(header, (uint32_t)p.size, (uint32_t)id);
    int ok = fseek(g->f, 0, SEEK_CUR) == 0 && fwrite(header, 1, 8, g->f) == 8 &&
             fwrite(p.data, 1, p.size, g->f) == p.size;
    free(p.data);
    return ok ? (int)(8 + p.size) : -1;
}

/* Replaces the memory that g owns in *slot with a new block of size bytes. */
static void *owned(void **slot, uint32_t size)
{
    FreeMemory(*slot);
    return *slot = AllocateMemory(size);
}

static void get_ping(gsf_file *g, const unsigned char *q, void *rec)
{
    get_time(&q, rec, PING_TIME);
    AT(rec, PING_LAT, double) = get_double(&q);
    AT(rec, PING_LON, double) = get_double(&q);
    int beams = (int16_t)get(&q, 2);
    AT(rec, PING_BEAMS, int16_t) = (int16_t)beams;
    for (int i = 0; i < 4; i++) AT(rec, PING_HEADING + 8 * i, double) = get_double(&q);
    for (int k = 0; k < 20; k++) AT(rec, ARRAY(k), int32_t) = 0;
    int count = (int)get(&q, 1);
    AT(rec, SCALE_COUNT, int32_t) = count;
    for (int c = 0; c < count; c++) {
        int id = (int)get(&q, 1), width = (int)get(&q, 1), s = 0;
        while (s < NSUB && subrecords[s].id != id) s++;
        double multiplier = get_double(&q), offset = get_double(&q);
        if (s == NSUB) { q += (size_t)width * beams; continue; }
        AT(rec, SCALE(id) + 8, double) = multiplier;
        AT(rec, SCALE(id) + 16, double) = offset;
        void *array = owned(&g->arrays[s], (uint32_t)beams * (id == 16 ? 1 : 8));
        AT(rec, ARRAY(subrecords[s].k), int32_t) = (int32_t)(uintptr_t)array;
        for (int b = 0; b < beams; b++) {
            uint64_t raw = get(&q, width);
            int64_t stored = subrecords[s].is_signed && width < 8 && raw >> (8 * width - 1)
                ? (int64_t)raw - ((int64_t)1 << (8 * width)) : (int64_t)raw;
            if (id == 16) ((unsigned char *)array)[b] = (unsigned char)stored;
            else ((double *)array)[b] = multiplier == 0 ? 0 : stored / multiplier - offset;
        }
    }
}

static void get_record(gsf_file *g, int id, const unsigned char *q, void *rec)
{
    if (id == COMMENT) {
        get_time(&q, rec, COMMENT_TIME);
        uint32_t length = (uint32_t)get(&q, 4);
        char *text = owned((void **)&g->comment, length + 1);
        memcpy(text, q, length);
        text[length] = 0;
        AT(rec, COMMENT_LENGTH, int32_t) = (int32_t)length;
        AT(rec, COMMENT_TEXT, int32_t) = (int32_t)(uintptr_t)text;
    } else if (id == SVP) {
        get_time(&q, rec, SVP_OBSERVATION);
        get_time(&q, rec, SVP_APPLICATION);
        AT(rec, SVP_LAT, double) = get_double(&q);
        AT(rec, SVP_LAT + 8, double) = get_double(&q);
        uint32_t n = (uint32_t)get(&q, 4);
        double *depth = owned(&g->svp_depth, n * 8), *speed = owned(&g->svp_speed, n * 8);
        for (uint32_t i = 0; i < n; i++) depth[i] = get_double(&q);
        for (uint32_t i = 0; i < n; i++) speed[i] = get_double(&q);
        AT(rec, SVP_POINTS, int32_t) = (int32_t)n;
        AT(rec, SVP_DEPTH, int32_t) = (int32_t)(uintptr_t)depth;
        AT(rec, SVP_SPEED, int32_t) = (int32_t)(uintptr_t)speed;
    } else if (id == PING) {
        get_ping(g, q, rec);
    }
}

/* Reads the header of the record at the file's place: its payload size and id. */
static int next_header(FILE *f, uint32_t *size, uint32_t *id)
{
    unsigned char header[8];
    if (fread(header, 1, 8, f) != 8) return 0;
    const unsigned char *q = header;
    *size = (uint32_t)get(&q, 4);
    *id = (uint32_t)get(&q, 4);
    return 1;
}

int gsfRead(int handle, int recordId, void *dataId, void *rec, unsigned char *buffer, int bufferSize)
{
    gsf_file *g = file_of(handle);
    if (!g) return -1;
    int number = recordId ? AT(dataId, DATA_RECORD_NUMBER, int32_t) : 0, seen = 0;
    if (number > 0) fseek(g->f, 0, SEEK_SET);
    uint32_t size, id;
    for (;;) {
        if (!next_header(g->f, &size, &id)) return -1;
        if ((recordId == 0 || (int)id == recordId) && (number <= 0 || ++seen == number)) break;
        if (fseek(g->f, size, SEEK_CUR)) return -1;
    }
    unsigned char *data = malloc(size + 8);
    if (!data || fread(data + 8, 1, size, g->f) != size) { free(data); return -1; }
    put_header(data, size, id);
    if (buffer && size + 8 <= (uint32_t)bufferSize) memcpy(buffer, data, size + 8);
    get_record(g, (int)id, data + 8, rec);
    AT(dataId, DATA_RECORD_ID, int32_t) = (int32_t)id;
    free(data);
    return (int)(size + 8);
}

int gsfSeek(int handle, int option)
{
    gsf_file *g = file_of(handle);
    if (!g) return -1;
    if (option == 1) return fseek(g->f, 0, SEEK_SET) ? -1 : 0;
    if (option == 2) return fseek(g->f, 0, SEEK_END) ? -1 : 0;
    if (option != 3) return -1;
    long here = ftell(g->f), start = 0, previous = -1;
    uint32_t size, id;
    fseek(g->f, 0, SEEK_SET);
    while (start < here && next_header(g->f, &size, &id)) {
        previous = start;
        start += 8 + (long)size;
        fseek(g->f, start, SEEK_SET);
    }
    fseek(g->f, previous < 0 ? here : previous, SEEK_SET);
    return previous < 0 ? -1 : 0;
}

int gsfGetNumberRecords(int handle, int recordId)
{
    gsf_file *g = file_of(handle);
    if (!g) return -1;
    long here = ftell(g->f);
    int count = 0;
    uint32_t size, id;
    fseek(g->f, 0, SEEK_SET);
    while (next_header(g->f, &size, &id) && fseek(g->f, size, SEEK_CUR) == 0)
        count += (int)id == recordId;
    fseek(g->f, here, SEEK_SET);
    return count;
}

int gsfClose(int handle)
{
    gsf_file *g = file_of(handle);
    if (!g) return -1;
    int result = fclose(g->f) ? -1 : 0;
    for (int s = 0; s < NSUB; s++) FreeMemory(g->arrays[s]);
    FreeMemory(g->svp_depth);
    FreeMemory(g->svp_speed);
    FreeMemory(g->comment);
    memset(g, 0, sizeof *g);
    return result;
}
