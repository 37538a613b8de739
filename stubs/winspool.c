/* Stand-in for the Windows print spooler (winspool.drv) and the USB label printer, built as
 * libwinspool.drv.so for Mono. A queue is a folder under $PRINT_SPOOL; OpenPrinter fails for a
 * queue that has no folder. Each RAW document is written unchanged as a new file in that folder.
 * Strings arrive as UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct { char folder[4096]; FILE *document; } queue_t;
typedef struct { uint16_t *name, *output, *type; } doc_info_t;

static void utf8(const uint16_t *text, char *out, size_t size) {
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

int OpenPrinter(const uint16_t *name, queue_t **handle, void *defaults) {
    const char *spool = getenv("PRINT_SPOOL");
    char queue[1024]; struct stat info;
    (void)defaults;
    *handle = NULL;
    utf8(name, queue, sizeof queue);
    if (!spool || !queue[0] || strchr(queue, '/') || !strcmp(queue, ".") || !strcmp(queue, "..")) return 0;
    queue_t *q = calloc(1, sizeof *q);
    snprintf(q->folder, sizeof q->folder, "%s/%s", spool, queue);
    if (stat(q->folder, &info) || !S_ISDIR(info.st_mode)) { free(q); return 0; }
    *handle = q;
    return 1;
}

int ClosePrinter(queue_t *q) {
    if (!q) return 0;
    if (q->document) fclose(q->document);
    free(q);
    return 1;
}

int StartDocPrinter(queue_t *q, int level, doc_info_t *info) {
    static int next = 0;
    struct timespec now;
    char path[4200];
    (void)info;
    if (!q || level != 1 || q->document) return 0;
    clock_gettime(CLOCK_REALTIME, &now);
    snprintf(path, sizeof path, "%s/%lld-%09ld-%d.prn", q->folder, (long long)now.tv_sec, now.tv_nsec, ++next);
    q->document = fopen(path, "wbx");
    return q->document ? next : 0;
}

int StartPagePrinter(queue_t *q) { return q && q->document ? 1 : 0; }
int EndPagePrinter(queue_t *q) { return q && q->document ? 1 : 0; }

int WritePrinter(queue_t *q, const void *data, int count, int *written) {
    *written = 0;
    if (!q || !q->document || count < 0) return 0;
    *written = (int)fwrite(data, 1, (size_t)count, q->document);
    return *written == count;
}

int EndDocPrinter(queue_t *q) {
    if (!q || !q->document) return 0;
    int ok = fclose(q->document) == 0;
    q->document = NULL;
    return ok;
}
