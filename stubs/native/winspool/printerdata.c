/* Stand-in for winspool.drv's printer enumeration and printer data (EnumPrintersW level 2,
 * SetPrinterDataW, GetPrinterData[W]) over the printer store of winspool.h. A printer's data
 * values are files $WINSPOOL_STORE/.data/<printer>/<value>: a 4-byte type, then the bytes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "winspool.h"

#define MAX_PRINTERS 256
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234

typedef struct {
    void *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation,
         *pDevMode, *pSepFile, *pPrintProcessor, *pDatatype, *pParameters, *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

static size_t wsize(const char *s)
{
    uint16_t *w = ws_utf16(s);
    size_t n = 0;
    while (w[n]) n++;
    free(w);
    return (n + 1) * 2;
}

static void *put(const char *s, unsigned char **tail)
{
    void *at = *tail;
    uint16_t *w = ws_utf16(s);
    size_t n = wsize(s);
    memcpy(*tail, w, n);
    *tail += n;
    free(w);
    return at;
}

int EnumPrintersW(uint32_t flags, const uint16_t *name, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned)
{
    static char names[MAX_PRINTERS][WS_NAME];
    static ws_printer p[MAX_PRINTERS];
    int n = ws_list(names, MAX_PRINTERS), i;
    size_t size;
    unsigned char *tail;
    for (i = 0; i < n; i++) ws_load(names[i], &p[i]);
    size = n * sizeof(PRINTER_INFO_2W);
    for (i = 0; i < n; i++)
        size += wsize(p[i].name) + wsize(p[i].port) + wsize(p[i].driver) + wsize(p[i].comment) + wsize(p[i].processor) + wsize(p[i].datatype);
    *needed = size;
    *returned = 0;
    if (level != 2 || !buf || cb < size) return 0;
    memset(buf, 0, size);
    tail = buf + n * sizeof(PRINTER_INFO_2W);
    for (i = 0; i < n; i++) {
        PRINTER_INFO_2W *i2 = (PRINTER_INFO_2W *)buf + i;
        i2->pPrinterName = put(p[i].name, &tail);
        i2->pPortName = put(p[i].port, &tail);
        i2->pDriverName = put(p[i].driver, &tail);
        i2->pComment = put(p[i].comment, &tail);
        i2->pPrintProcessor = put(p[i].processor, &tail);
        i2->pDatatype = put(p[i].datatype, &tail);
        i2->Attributes = p[i].attributes;
    }
    *returned = n;
    return 1;
}

/* Path of a printer's data value; creates the folders when make is set. */
static int value_path(intptr_t h, const char *value, char *path, size_t size, int make)
{
    const char *printer = ws_handle_name(h), *dir = getenv("WINSPOOL_STORE");
    char *c;
    size_t start;
    if (!printer || !value) return 0;
    snprintf(path, size, "%s/.data/", dir && *dir ? dir : "/var/lib/winspool");
    if (make) { *strrchr(path, '/') = 0; mkdir(path, 0777); strcat(path, "/"); }
    start = strlen(path);
    snprintf(path + start, size - start, "%s", printer);
    for (c = path + start; *c; c++) if (*c == '/') *c = '_';
    if (make) mkdir(path, 0777);
    strncat(path, "/", size - strlen(path) - 1);
    start = strlen(path);
    strncat(path, value, size - strlen(path) - 1);
    for (c = path + start; *c; c++) if (*c == '/') *c = '_';
    return 1;
}

uint32_t SetPrinterDataW(intptr_t h, const uint16_t *valueName, uint32_t type, const unsigned char *data, uint32_t cb)
{
    char path[2048], *value = ws_utf8(valueName);
    FILE *f;
    int ok = value_path(h, value, path, sizeof path, 1) && (f = fopen(path, "wb"));
    free(value);
    if (!ok) return ERROR_INVALID_HANDLE;
    fwrite(&type, 4, 1, f);
    fwrite(data, 1, cb, f);
    fclose(f);
    return 0;
}

static uint32_t get_data(intptr_t h, char *value, uint32_t *type, unsigned char *data, uint32_t size, uint32_t *needed)
{
    char path[2048];
    FILE *f = NULL;
    long n;
    int found = value_path(h, value, path, sizeof path, 0) && (f = fopen(path, "rb"));
    free(value);
    if (!ws_handle_name(h)) return ERROR_INVALID_HANDLE;
    if (!found) return ERROR_FILE_NOT_FOUND;
    fseek(f, 0, SEEK_END);
    n = ftell(f) - 4;
    fseek(f, 0, SEEK_SET);
    if (fread(type, 4, 1, f) != 1) n = 0;
    *needed = n;
    if (!data || size < n) { fclose(f); return ERROR_MORE_DATA; }
    n = (long)fread(data, 1, n, f);
    fclose(f);
    return 0;
}

uint32_t GetPrinterDataW(intptr_t h, const uint16_t *valueName, uint32_t *type, unsigned char *data, uint32_t size, uint32_t *needed)
{
    return get_data(h, ws_utf8(valueName), type, data, size, needed);
}

/* CharSet.Auto callers: the name comes as UTF-16 or as UTF-8, whichever the runtime chose. */
uint32_t GetPrinterData(intptr_t h, const char *valueName, uint32_t *type, unsigned char *data, uint32_t size, uint32_t *needed)
{
    return get_data(h, valueName && valueName[0] && !valueName[1] ? ws_utf8((const uint16_t *)valueName) : strdup(valueName ? valueName : ""), type, data, size, needed);
}
