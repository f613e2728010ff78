/* Stand-in for winspool.drv (Windows print spooler), shared header of its .c files.
 * Printers are handed on to CUPS (one CUPS queue per printer, so Mono's
 * PrinterSettings.InstalledPrinters lists them); what CUPS has no field for (port, driver,
 * print processor, comment, data type, attributes, security descriptor) is kept in a small
 * store: one file per printer in $WINSPOOL_STORE (default /var/lib/winspool).
 * A CUPS queue name is the Windows name with the characters CUPS refuses turned into '_'. */
#ifndef WINSPOOL_STUB_H
#define WINSPOOL_STUB_H
#include <stdint.h>

#define WS_NAME 256

typedef struct ws_printer {
    char name[WS_NAME];       /* Windows printer name, UTF-8 */
    char port[WS_NAME];
    char driver[WS_NAME];
    char processor[64];
    char comment[WS_NAME];
    char datatype[32];
    unsigned attributes;
    unsigned sd_len;          /* bytes of sd: a self-relative security descriptor */
    unsigned char sd[4096];
} ws_printer;

/* 1 when the printer's CUPS queue exists; fills p from the store (name only when unrecorded). */
int ws_load(const char *name, ws_printer *p);
/* Creates the CUPS queue when missing and writes the record; 1 on success. */
int ws_save(const ws_printer *p);
/* Removes the CUPS queue and the record; 1 on success. */
int ws_delete(const char *name);
/* Names of the printers CUPS has (Windows names where recorded); returns the count. */
int ws_list(char (*names)[WS_NAME], int max);
/* Printer name behind a handle from OpenPrinter, NULL when the handle is not open. */
const char *ws_handle_name(intptr_t h);
/* UTF-16 <-> UTF-8, malloc'd; NULL in, NULL out. */
char *ws_utf8(const uint16_t *w);
uint16_t *ws_utf16(const char *s);

#endif
