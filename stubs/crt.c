/* Stand-in for the part of the C runtime that the program calls (libcrt.so).
 * The heap hands out addresses below 2 GiB, from one region mapped low, because the program keeps
 * every pointer in a 4-byte int. The input stream is a FILE* with its state flags; one object
 * serves as BasicStream*, StringView* and ios_base*. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>

#define REGION_SIZE (256u << 20)

typedef struct block { uint32_t size; uint32_t next; uint64_t pad; } block;

static char *region, *top;
static uint32_t free_head;   /* freed blocks, reused first fit */

static int map_region(void)
{
    for (uintptr_t base = 0x10000000; base + REGION_SIZE <= 0x80000000u; base += 0x10000000) {
        void *p = mmap((void *)base, REGION_SIZE, PROT_READ | PROT_WRITE,
                       MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_FIXED_NOREPLACE, -1, 0);
        if (p == (void *)base) { region = top = p; return 1; }
        if (p != MAP_FAILED) munmap(p, REGION_SIZE);
    }
    return 0;
}

void *AllocateMemory(uint32_t size)
{
    if (!region && !map_region()) return NULL;
    uint32_t need = (size + 15u) & ~15u;
    if (need < size) return NULL;
    for (uint32_t *link = &free_head; *link; ) {
        block *b = (block *)(uintptr_t)*link;
        if (b->size >= need) { *link = b->next; return b + 1; }
        link = &b->next;
    }
    if ((uint64_t)(top - region) + sizeof(block) + need > REGION_SIZE) return NULL;
    block *b = (block *)top;
    b->size = need;
    top += sizeof(block) + need;
    return b + 1;
}

void FreeMemory(void *p)
{
    if (!p) return;
    block *b = (block *)p - 1;
    b->next = free_head;
    free_head = (uint32_t)(uintptr_t)b;
}

void *new(uint32_t size) { return AllocateMemory(size ? size : 1); }
void delete(void *p) { FreeMemory(p); }

enum { GOOD = 0, EOF_BIT = 1, FAIL_BIT = 2 };
typedef struct stream { FILE *file; int state; } stream;

stream *ConstructStream(stream *s, int mode)
{
    (void)mode;
    s->file = NULL;
    s->state = GOOD;
    return s;
}

void OpenStream(stream *s, const char *path, int mode, int protection)
{
    (void)mode; (void)protection;
    if (s->file) { s->state |= FAIL_BIT; return; }
    s->file = fopen(path, "rb");
    s->state = s->file ? GOOD : FAIL_BIT;
}

int IsStreamOpen(stream *s) { return s->file != NULL; }
int IsStreamGood(stream *s) { return s->state == GOOD; }

stream *ReadChars(stream *s, char *target, int count)
{
    if (s->state != GOOD || !s->file) { s->state |= FAIL_BIT; return s; }
    if (count > 0 && fread(target, 1, (size_t)count, s->file) < (size_t)count)
        s->state |= EOF_BIT | FAIL_BIT;
    return s;
}

stream *SeekView(stream *s, int offset, int origin)
{
    s->state = GOOD;
    if (!s->file || fseek(s->file, offset, origin == 1 ? SEEK_CUR : origin == 2 ? SEEK_END : SEEK_SET))
        s->state = FAIL_BIT;
    return s;
}

void CloseStream(stream *s)
{
    if (!s->file || fclose(s->file)) s->state |= FAIL_BIT;
    s->file = NULL;
}

void DestroyStream(stream *s)
{
    if (s->file) fclose(s->file);
    s->file = NULL;
}

/* TimeStruct holds only the nine ints of struct tm. */
int64_t _mktime64(int *time)
{
    struct tm t = { .tm_sec = time[0], .tm_min = time[1], .tm_hour = time[2], .tm_mday = time[3],
                    .tm_mon = time[4], .tm_year = time[5], .tm_wday = time[6], .tm_yday = time[7],
                    .tm_isdst = time[8] };
    int64_t result = (int64_t)mktime(&t);
    memcpy(time, &t, 9 * sizeof(int));
    return result;
}
