/* Stand-in for winspool.drv: the printer functions (OpenPrinter, ClosePrinter, GetPrinter,
 * SetPrinter, AddPrinter, DeletePrinter, EnumPrinterDrivers) and the printer store that
 * winspool.h describes. Printers are CUPS queues (created and removed with lpadmin, looked up
 * through libcups); the fields CUPS has no place for live in the store. Unsuffixed and A names
 * take UTF-8 strings (Mono's CharSet.Auto/Ansi on Linux), W names UTF-16. */
#include "winspool.h"
#include <dlfcn.h>
#include <errno.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_ALREADY_EXISTS 1802

/* ---- UTF-8 / UTF-16 ---- */
char *ws_utf8(const uint16_t *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

uint16_t *ws_utf16(const char *s)
{
    if (!s) return NULL;
    const unsigned char *p = (const unsigned char *)s;
    uint16_t *w = malloc((strlen(s) + 1) * 2 * sizeof(uint16_t)), *o = w;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | c >> 10; *o++ = 0xDC00 | (c & 0x3FF); }
        else *o++ = c;
    }
    *o = 0;
    return w;
}

static size_t wlen(const uint16_t *w) { size_t n = 0; while (w[n]) n++; return n; }

/* ---- CUPS ---- */
typedef struct { char *name, *instance; int is_default, num_options; void *options; } cups_dest;
static void *cups_lib(void)
{
    static void *lib;
    if (!lib) lib = dlopen("libcups.so.2", RTLD_LAZY);
    return lib;
}

static void queue_name(const char *name, char *q)
{
    snprintf(q, WS_NAME, "%s", name);
    for (char *c = q; *c; c++)
        if ((unsigned char)*c <= ' ' || strchr("/\\?'\"#", *c)) *c = '_';
}

static int cups_has(const char *queue)
{
    cups_dest *(*named)(void *, const char *, const char *) = cups_lib() ? dlsym(cups_lib(), "cupsGetNamedDest") : NULL;
    void (*freedests)(int, cups_dest *) = cups_lib() ? dlsym(cups_lib(), "cupsFreeDests") : NULL;
    if (!named || !*queue) return 0;
    cups_dest *d = named(NULL, queue, NULL);
    if (!d) return 0;
    freedests(1, d);
    return 1;
}

static int run(char *const argv[])
{
    pid_t pid;
    int status;
    if (posix_spawnp(&pid, argv[0], NULL, NULL, argv, environ) != 0) return -1;
    if (waitpid(pid, &status, 0) < 0) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

/* ---- store ---- */
static void record_path(const char *queue, char *path, size_t n)
{
    const char *dir = getenv("WINSPOOL_STORE");
    snprintf(path, n, "%s/%s", dir && *dir ? dir : "/var/lib/winspool", queue);
}

static int read_record(const char *queue, ws_printer *p)
{
    char path[1024], line[10000];
    record_path(queue, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *v = strchr(line, '=');
        if (!v) continue;
        *v++ = 0;
        if (!strcmp(line, "name")) snprintf(p->name, sizeof p->name, "%s", v);
        else if (!strcmp(line, "port")) snprintf(p->port, sizeof p->port, "%s", v);
        else if (!strcmp(line, "driver")) snprintf(p->driver, sizeof p->driver, "%s", v);
        else if (!strcmp(line, "processor")) snprintf(p->processor, sizeof p->processor, "%s", v);
        else if (!strcmp(line, "comment")) snprintf(p->comment, sizeof p->comment, "%s", v);
        else if (!strcmp(line, "datatype")) snprintf(p->datatype, sizeof p->datatype, "%s", v);
        else if (!strcmp(line, "attributes")) p->attributes = strtoul(v, NULL, 0);
        else if (!strcmp(line, "sd"))
            for (p->sd_len = 0; v[0] && v[1] && p->sd_len < sizeof p->sd; v += 2) {
                unsigned b;
                sscanf(v, "%2x", &b);
                p->sd[p->sd_len++] = b;
            }
    }
    fclose(f);
    return 1;
}

int ws_load(const char *name, ws_printer *p)
{
    char queue[WS_NAME];
    memset(p, 0, sizeof *p);
    queue_name(name, queue);
    if (!cups_has(queue)) return 0;
    snprintf(p->name, sizeof p->name, "%s", name);
    read_record(queue, p);
    return 1;
}

int ws_save(const ws_printer *p)
{
    char queue[WS_NAME], path[1024];
    queue_name(p->name, queue);
    if (!*queue) return 0;
    if (!cups_has(queue)) {
        char *argv[] = { "lpadmin", "-p", queue, "-D", (char *)p->name, "-E", "-v", "file:///dev/null", NULL };
        if (run(argv) != 0 || !cups_has(queue)) return 0;
    }
    record_path("", path, sizeof path);
    mkdir(path, 0755);
    record_path(queue, path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    fprintf(f, "name=%s\nport=%s\ndriver=%s\nprocessor=%s\ncomment=%s\ndatatype=%s\nattributes=%u\nsd=",
            p->name, p->port, p->driver, p->processor, p->comment, p->datatype, p->attributes);
    for (unsigned i = 0; i < p->sd_len; i++) fprintf(f, "%02x", p->sd[i]);
    fputc('\n', f);
    fclose(f);
    return 1;
}

int ws_delete(const char *name)
{
    char queue[WS_NAME], path[1024];
    queue_name(name, queue);
    record_path(queue, path, sizeof path);
    unlink(path);
    char *argv[] = { "lpadmin", "-x", queue, NULL };
    return run(argv) == 0;
}

int ws_list(char (*names)[WS_NAME], int max)
{
    int (*getdests)(cups_dest **) = cups_lib() ? dlsym(cups_lib(), "cupsGetDests") : NULL;
    void (*freedests)(int, cups_dest *) = cups_lib() ? dlsym(cups_lib(), "cupsFreeDests") : NULL;
    cups_dest *d = NULL;
    int n = getdests ? getdests(&d) : 0, count = 0;
    for (int i = 0; i < n && count < max; i++) {
        ws_printer p;
        memset(&p, 0, sizeof p);
        snprintf(p.name, sizeof p.name, "%s", d[i].name);
        read_record(d[i].name, &p);
        memcpy(names[count++], p.name, WS_NAME);
    }
    if (d) freedests(n, d);
    return count;
}

/* ---- handles: small integers, since callers keep them in an Int32 ---- */
#define MAX_HANDLES 65536
static char *handles[MAX_HANDLES];
static int open_handle(const char *name)
{
    for (int i = 1; i < MAX_HANDLES; i++)
        if (!handles[i]) { handles[i] = strdup(name); return i; }
    return 0;
}

const char *ws_handle_name(intptr_t h)
{
    unsigned i = (uint32_t)h;
    return i > 0 && i < MAX_HANDLES ? handles[i] : NULL;
}

/* ---- exports ---- */
static int open_printer(char *name, intptr_t *ph)
{
    ws_printer p;
    *ph = 0;
    if (!name || !ws_load(name, &p)) { free(name); errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    *ph = open_handle(name);
    free(name);
    return *ph != 0;
}
int OpenPrinter(const char *name, intptr_t *ph, void *defaults) { return open_printer(name ? strdup(name) : NULL, ph); }
int OpenPrinterA(const char *name, intptr_t *ph, void *defaults) { return OpenPrinter(name, ph, defaults); }
int OpenPrinterW(const uint16_t *name, intptr_t *ph, void *defaults) { return open_printer(ws_utf8(name), ph); }

int ClosePrinter(intptr_t h)
{
    const char *name = ws_handle_name(h);
    if (!name) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(handles[(uint32_t)h]);
    handles[(uint32_t)h] = NULL;
    return 1;
}

long DeletePrinter(intptr_t h)
{
    const char *name = ws_handle_name(h);
    if (!name) { errno = ERROR_INVALID_HANDLE; return 0; }
    return ws_delete(name);
}

/* Writes s at the end of the buffer region *tail (UTF-16 when wide); returns its address. */
static void *put_str(const char *s, int wide, unsigned char **tail)
{
    void *at = *tail;
    if (wide) {
        uint16_t *w = ws_utf16(s);
        size_t n = (wlen(w) + 1) * 2;
        memcpy(*tail, w, n);
        *tail += n;
        free(w);
    } else {
        size_t n = strlen(s) + 1;
        memcpy(*tail, s, n);
        *tail += n;
    }
    return at;
}
static size_t str_size(const char *s, int wide)
{
    if (!wide) return strlen(s) + 1;
    uint16_t *w = ws_utf16(s);
    size_t n = (wlen(w) + 1) * 2;
    free(w);
    return n;
}

typedef struct {
    void *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation,
         *pDevMode, *pSepFile, *pPrintProcessor, *pDatatype, *pParameters, *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;
typedef struct { void *pPrinterName, *pPortName; uint32_t Attributes, DeviceNotSelectedTimeout, TransmissionRetryTimeout; } PRINTER_INFO_5;

static int get_printer(intptr_t h, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, int wide)
{
    const char *name = ws_handle_name(h);
    ws_printer p;
    if (!name || !ws_load(name, &p)) { errno = ERROR_INVALID_HANDLE; return 0; }
    size_t size;
    if (level == 2)
        size = sizeof(PRINTER_INFO_2) + 8 * str_size("", wide) + str_size(p.name, wide) + str_size(p.port, wide)
             + str_size(p.driver, wide) + str_size(p.comment, wide) + str_size(p.processor, wide)
             + str_size(p.datatype, wide) + p.sd_len + 8;
    else if (level == 5)
        size = sizeof(PRINTER_INFO_5) + str_size(p.name, wide) + str_size(p.port, wide);
    else { errno = ERROR_INVALID_LEVEL; return 0; }
    if (needed) *needed = size;
    if (!buf || cb < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buf, 0, size);
    if (level == 5) {
        PRINTER_INFO_5 *i5 = (PRINTER_INFO_5 *)buf;
        unsigned char *tail = buf + sizeof *i5;
        i5->pPrinterName = put_str(p.name, wide, &tail);
        i5->pPortName = put_str(p.port, wide, &tail);
        i5->Attributes = p.attributes;
        return 1;
    }
    PRINTER_INFO_2 *i2 = (PRINTER_INFO_2 *)buf;
    unsigned char *tail = buf + sizeof *i2;
    if (p.sd_len) {
        i2->pSecurityDescriptor = memcpy(tail, p.sd, p.sd_len);
        tail += (p.sd_len + 7) & ~7u;
    }
    i2->pServerName = put_str("", wide, &tail);
    i2->pPrinterName = put_str(p.name, wide, &tail);
    i2->pShareName = put_str("", wide, &tail);
    i2->pPortName = put_str(p.port, wide, &tail);
    i2->pDriverName = put_str(p.driver, wide, &tail);
    i2->pComment = put_str(p.comment, wide, &tail);
    i2->pLocation = put_str("", wide, &tail);
    i2->pSepFile = put_str("", wide, &tail);
    i2->pPrintProcessor = put_str(p.processor, wide, &tail);
    i2->pDatatype = put_str(p.datatype, wide, &tail);
    i2->pParameters = put_str("", wide, &tail);
    i2->Attributes = p.attributes;
    return 1;
}
int GetPrinter(intptr_t h, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed) { return get_printer(h, level, buf, cb, needed, 0); }
int GetPrinterA(intptr_t h, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed) { return get_printer(h, level, buf, cb, needed, 0); }
int GetPrinterW(intptr_t h, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed) { return get_printer(h, level, buf, cb, needed, 1); }

static void take_str(char *dst, size_t n, const void *src, int wide)
{
    if (!src) return;
    char *s = wide ? ws_utf8(src) : strdup(src);
    snprintf(dst, n, "%s", s);
    free(s);
}

/* Length of a self-relative security descriptor: the furthest end of its owner, group, SACL, DACL. */
static unsigned sd_length(const unsigned char *sd)
{
    unsigned end = 20;
    for (int i = 0; i < 4; i++) {
        uint32_t off;
        memcpy(&off, sd + 4 + 4 * i, 4);
        if (!off) continue;
        unsigned len;
        if (i < 2) len = 8 + 4 * sd[off + 1];
        else { uint16_t n; memcpy(&n, sd + off + 2, 2); len = n; }
        if (off + len > end) end = off + len;
    }
    return end;
}

/* As the spooler does, a port registered in ports.txt (the port functions' list) is named as
 * it was registered, whatever the case the caller wrote. */
static void registered_port(char *port)
{
    char path[1024], line[WS_NAME];
    record_path("ports.txt", path, sizeof path);
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strcasecmp(line, port)) { strcpy(port, line); break; }
    }
    if (f) fclose(f);
}

static void fill_info2(ws_printer *p, const PRINTER_INFO_2 *i2, int wide)
{
    take_str(p->name, sizeof p->name, i2->pPrinterName, wide);
    take_str(p->port, sizeof p->port, i2->pPortName, wide);
    registered_port(p->port);
    take_str(p->driver, sizeof p->driver, i2->pDriverName, wide);
    take_str(p->comment, sizeof p->comment, i2->pComment, wide);
    take_str(p->processor, sizeof p->processor, i2->pPrintProcessor, wide);
    take_str(p->datatype, sizeof p->datatype, i2->pDatatype, wide);
    p->attributes = i2->Attributes;
    if (i2->pSecurityDescriptor) {
        p->sd_len = sd_length(i2->pSecurityDescriptor);
        if (p->sd_len > sizeof p->sd) p->sd_len = 0;
        memcpy(p->sd, i2->pSecurityDescriptor, p->sd_len);
    }
}

static int set_printer(intptr_t h, uint32_t level, const void *info, uint32_t command, int wide)
{
    const char *name = ws_handle_name(h);
    ws_printer p;
    if (!name || !ws_load(name, &p)) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level == 0) return 1;
    if (!info) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (level == 5) {
        const PRINTER_INFO_5 *i5 = info;
        take_str(p.port, sizeof p.port, i5->pPortName, wide);
        registered_port(p.port);
        p.attributes = i5->Attributes;
    } else if (level == 2) {
        char keep[WS_NAME];
        memcpy(keep, p.name, WS_NAME);
        fill_info2(&p, info, wide);
        memcpy(p.name, keep, WS_NAME);
    } else { errno = ERROR_INVALID_LEVEL; return 0; }
    return ws_save(&p);
}
int SetPrinter(intptr_t h, uint32_t level, const void *info, uint32_t command) { return set_printer(h, level, info, command, 0); }
int SetPrinterA(intptr_t h, uint32_t level, const void *info, uint32_t command) { return set_printer(h, level, info, command, 0); }
int SetPrinterW(intptr_t h, uint32_t level, const void *info, uint32_t command) { return set_printer(h, level, info, command, 1); }

static intptr_t add_printer(uint32_t level, const PRINTER_INFO_2 *i2, int wide)
{
    ws_printer p, old;
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return 0; }
    if (!i2) { errno = ERROR_INVALID_PARAMETER; return 0; }
    memset(&p, 0, sizeof p);
    fill_info2(&p, i2, wide);
    if (!*p.name) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    if (ws_load(p.name, &old)) { errno = ERROR_PRINTER_ALREADY_EXISTS; return 0; }
    if (!ws_save(&p)) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    return open_handle(p.name);
}
intptr_t AddPrinter(const char *server, uint32_t level, const PRINTER_INFO_2 *i2) { return add_printer(level, i2, 0); }
intptr_t AddPrinterA(const char *server, uint32_t level, const PRINTER_INFO_2 *i2) { return add_printer(level, i2, 0); }
intptr_t AddPrinterW(const uint16_t *server, uint32_t level, const PRINTER_INFO_2 *i2) { return add_printer(level, i2, 1); }

/* Installed drivers are the driver models CUPS offers (`lpinfo -m`: "<model> <make and model>"). */
typedef struct { uint32_t cVersion; void *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile; } DRIVER_INFO_2;
static int enum_drivers(uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned, int wide)
{
    char models[512][WS_NAME], names[512][WS_NAME], line[1024];
    int n = 0;
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return 0; }
    FILE *f = popen("lpinfo -m 2>/dev/null", "r");
    while (f && n < 512 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *sp = strchr(line, ' ');
        if (!sp) continue;
        *sp = 0;
        snprintf(models[n], WS_NAME, "%.255s", line);
        snprintf(names[n++], WS_NAME, "%.255s", sp + 1);
    }
    if (f) pclose(f);
    const char *env = "Windows x64";
    size_t size = n * sizeof(DRIVER_INFO_2);
    for (int i = 0; i < n; i++)
        size += str_size(names[i], wide) + str_size(env, wide) + str_size(models[i], wide) + 2 * str_size("", wide);
    if (needed) *needed = size;
    if (returned) *returned = 0;
    if (!buf || cb < size) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    DRIVER_INFO_2 *d = (DRIVER_INFO_2 *)buf;
    unsigned char *tail = buf + n * sizeof(DRIVER_INFO_2);
    for (int i = 0; i < n; i++) {
        d[i].cVersion = 3;
        d[i].pName = put_str(names[i], wide, &tail);
        d[i].pEnvironment = put_str(env, wide, &tail);
        d[i].pDriverPath = put_str(models[i], wide, &tail);
        d[i].pDataFile = put_str("", wide, &tail);
        d[i].pConfigFile = put_str("", wide, &tail);
    }
    if (returned) *returned = n;
    return 1;
}
int EnumPrinterDrivers(const char *server, const char *env, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned) { return enum_drivers(level, buf, cb, needed, returned, 0); }
int EnumPrinterDriversA(const char *server, const char *env, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned) { return enum_drivers(level, buf, cb, needed, returned, 0); }
int EnumPrinterDriversW(const uint16_t *server, const uint16_t *env, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned) { return enum_drivers(level, buf, cb, needed, returned, 1); }
