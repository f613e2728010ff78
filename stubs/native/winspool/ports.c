/* Stand-in for the port functions of winspool.drv that 005's PrinterAPI calls (EnumPortsW,
 * AddPortExW, DeletePortW). The ports are those added, kept one a line in ports.txt in the
 * printer store's folder ($WINSPOOL_STORE, default /var/lib/winspool), and those the stored
 * printers are on. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "winspool.h"

#define MAX_PORTS 256

static void ports_file(char *path, size_t size)
{
    const char *dir = getenv("WINSPOOL_STORE");
    snprintf(path, size, "%s/ports.txt", dir ? dir : "/var/lib/winspool");
}

static int read_ports(char (*ports)[WS_NAME], int max)
{
    char path[1024];
    int n = 0;
    FILE *f;
    ports_file(path, sizeof path);
    if (!(f = fopen(path, "r"))) return 0;
    while (n < max && fgets(ports[n], WS_NAME, f))
        if ((ports[n][strcspn(ports[n], "\r\n")] = 0, ports[n][0])) n++;
    fclose(f);
    return n;
}

static int write_ports(char (*ports)[WS_NAME], int n)
{
    char path[1024];
    int i;
    FILE *f;
    ports_file(path, sizeof path);
    *strrchr(path, '/') = 0;
    mkdir(path, 0777);
    ports_file(path, sizeof path);
    if (!(f = fopen(path, "w"))) return 0;
    for (i = 0; i < n; i++) fprintf(f, "%s\n", ports[i]);
    fclose(f);
    return 1;
}

static int find(char (*ports)[WS_NAME], int n, const char *name)
{
    int i;
    for (i = 0; i < n; i++) if (!strcmp(ports[i], name)) return i;
    return -1;
}

int EnumPortsW(const uint16_t *server, uint32_t level, unsigned char *buf, uint32_t cb, uint32_t *needed, uint32_t *returned)
{
    static char ports[MAX_PORTS][WS_NAME], printers[MAX_PORTS][WS_NAME];
    static ws_printer p;
    int n = read_ports(ports, MAX_PORTS), np = ws_list(printers, MAX_PORTS), i;
    uint32_t size;
    unsigned char *text;
    for (i = 0; i < np && n < MAX_PORTS; i++)
        if (ws_load(printers[i], &p) && p.port[0] && find(ports, n, p.port) < 0) strcpy(ports[n++], p.port);
    size = n * sizeof(void *);
    for (i = 0; i < n; i++) size += (strlen(ports[i]) + 1) * 2;
    *needed = size;
    *returned = 0;
    if (level != 1 || !buf || cb < size) return 0;
    text = buf + n * sizeof(void *);
    for (i = 0; i < n; i++) {
        uint16_t *w = ws_utf16(ports[i]);
        size_t bytes = (strlen(ports[i]) + 1) * 2;
        memcpy(text, w, bytes);
        ((unsigned char **)buf)[i] = text;
        text += bytes;
        free(w);
    }
    *returned = n;
    return 1;
}

int AddPortExW(const uint16_t *server, uint32_t level, uint16_t **info, const uint16_t *monitor)
{
    static char ports[MAX_PORTS][WS_NAME];
    int n = read_ports(ports, MAX_PORTS), ok;
    char *name = ws_utf8(info[0]);
    if (!name || !*name || find(ports, n, name) >= 0 || n == MAX_PORTS) { free(name); return 0; }
    snprintf(ports[n++], WS_NAME, "%s", name);
    ok = write_ports(ports, n);
    free(name);
    return ok;
}

int DeletePortW(const uint16_t *server, void *window, const uint16_t *port)
{
    static char ports[MAX_PORTS][WS_NAME];
    int n = read_ports(ports, MAX_PORTS), i;
    char *name = ws_utf8(port);
    i = name ? find(ports, n, name) : -1;
    free(name);
    if (i < 0) return 0;
    memmove(ports[i], ports[i + 1], (n - i - 1) * WS_NAME);
    return write_ports(ports, n - 1);
}
