/* Stand-in for the remote desktop client's print channels (TSEMFD dynamic, TSEMF static with
 * replies on TScheck, TSPRDRD/TSPRDR) behind the wtsapi32 stand-in. It parses each frame written
 * (int32 id | u16 msg | int32 len | u16 wantReply | payload, little-endian), answers requests
 * from the session's client folder WTS_STUB_DIR/<session>/:
 *   version.txt      client version (msg 1)
 *   printers.txt     printers, one a line, the first is the default (msgs 5 and 6)
 *   redirected.txt   printers the client redirects (msg 14)
 *   fonts.txt        font list (msg 8)
 *   devmode/<name>, caps/<name>   a printer's default DEVMODE (msg 10) and capabilities (msg 9)
 *   unicli.txt       present on a UniCli client: version=<v> and main=<main library path>
 * and stores every other message as received/job<id>/<seq>_<msg>.bin (EMF pages, DEVMODE,
 * document name, fonts, ...) and UniCli files as received/unicli/<name>. What the client has
 * no data for, and requests it does not know, get MESSAGE_NOT_SUPPORTED. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "wtsclient.h"

#define CHUNK 1600

static int seq;

static int to_utf16(const char *s, unsigned char *out)
{
    int n = 0;
    while (*s) {
        unsigned c = (unsigned char)*s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 15) << 12) | ((s[0] & 63) << 6) | (s[1] & 63); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 31) << 6) | (s[0] & 63); s++; }
        out[n++] = c & 255;
        out[n++] = c >> 8;
    }
    return n;
}

static void from_utf16(const unsigned char *in, int bytes, char *out, int size)
{
    int i, n = 0;
    for (i = 0; i + 1 < bytes && n < size - 4; i += 2) {
        unsigned c = in[i] | in[i + 1] << 8;
        if (!c) break;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

/* The client's answer to a request: on a dynamic channel in chunks of int32 total | int32 flag
 * (1 first, 0 middle, 2 last, 3 only) | data; on the static channel as int32 length, then the
 * data in chunks, on TScheck. */
static void answer(wts_chan *ch, const unsigned char *data, int len)
{
    unsigned char buf[CHUNK + 8];
    int off = 0, n, s = wts_chan_session(ch);
    if (!wts_chan_dynamic(ch)) {
        wts_queue(s, "TScheck", &len, 4);
        for (; off < len; off += CHUNK) wts_queue(s, "TScheck", data + off, len - off < CHUNK ? len - off : CHUNK);
        return;
    }
    do {
        int flag = off == 0 ? (len <= CHUNK ? 3 : 1) : (len - off <= CHUNK ? 2 : 0);
        n = len - off < CHUNK ? len - off : CHUNK;
        memcpy(buf, &len, 4);
        memcpy(buf + 4, &flag, 4);
        memcpy(buf + 8, data + off, n);
        wts_queue(s, wts_chan_name(ch), buf, n + 8);
        off += n;
    } while (off < len);
}

static void not_supported(wts_chan *ch, int unicode)
{
    unsigned char text[64];
    answer(ch, text, unicode ? to_utf16("MESSAGE_NOT_SUPPORTED", text) : (int)strlen(strcpy((char *)text, "MESSAGE_NOT_SUPPORTED")));
}

/* A client file as the answer, NOT_SUPPORTED when the client has none. */
static void answer_file(wts_chan *ch, const char *rel, int unicode)
{
    int len;
    unsigned char *data = wts_client_read(wts_chan_session(ch), rel, &len);
    if (!data) { not_supported(ch, unicode); return; }
    while (len > 0 && (data[len - 1] == '\n' || data[len - 1] == '\r')) len--;
    answer(ch, data, len);
    free(data);
}

/* A list file as <$PN$>name</$PN$>... in ASCII or UTF-16. */
static void answer_list(wts_chan *ch, const char *rel, int unicode)
{
    unsigned char *data = wts_client_read(wts_chan_session(ch), rel, NULL), *out;
    char item[1200], *line, *save;
    int n = 0;
    if (!data) { not_supported(ch, unicode); return; }
    out = malloc(strlen((char *)data) * 2 + 4096);
    for (line = strtok_r((char *)data, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        if (!*line) continue;
        snprintf(item, sizeof item, "<$PN$>%s</$PN$>", line);
        if (unicode) n += to_utf16(item, out + n);
        else { memcpy(out + n, item, strlen(item)); n += strlen(item); }
        out = realloc(out, n + 4096);
    }
    answer(ch, out, n);
    free(out);
    free(data);
}

/* Requests naming a printer: int32 byte count | UTF-16 name. */
static void answer_printer_file(wts_chan *ch, const char *folder, const unsigned char *p, int len)
{
    char name[1024], rel[1100];
    int n;
    memcpy(&n, p, 4);
    from_utf16(p + 4, n < len - 4 ? n : len - 4, name, sizeof name);
    snprintf(rel, sizeof rel, "%s/%s", folder, name);
    if (!strchr(name, '/')) answer_file(ch, rel, 1);
    else not_supported(ch, 1);
}

static void reply_raw(wts_chan *ch, const char *text)
{
    wts_queue(wts_chan_session(ch), wts_chan_name(ch), text, strlen(text) + 1);
}

/* The client's side of the UniCli component update (see stubs/native/TWUniCliServerDll). */
void wts_unicli(wts_chan *ch, const unsigned char *data, int len)
{
    int s = wts_chan_session(ch);
    char *conf = (char *)wts_client_read(s, "unicli.txt", NULL), version[64] = "", main[600] = "", *v, *m;
    char text[700], path[1024];
    if (!conf) {
        if (wts_chan_dynamic(ch)) not_supported(ch, 1);
        else reply_raw(ch, "MESSAGE_NOT_SUPPORTED");
        return;
    }
    if ((v = strstr(conf, "version="))) sscanf(v + 8, "%63[^\r\n]", version);
    if ((m = strstr(conf, "main="))) sscanf(m + 5, "%599[^\r\n]", main);
    free(conf);
    if (len > 1000 && !memcmp(data, "UNICLI_OVERRIDE_PROC", 20)) {
        from_utf16(data + len - 1000, 500, text, sizeof text);
        reply_raw(ch, *main && !strcmp(text, main) ? "UNICLI_READY_TO_GO" : "UNICLI_NOT_READY");
    } else if (!strncmp((const char *)data, "UNICLI_GET_VERSION", 18)) {
        snprintf(text, sizeof text, "UNICLI_VERSION %s", version);
        reply_raw(ch, text);
    } else if (!strncmp((const char *)data, "UNICLI_FILE ", 12) && memchr(data, '\n', len)) {
        const unsigned char *body = memchr(data, '\n', len) + 1;
        snprintf(text, sizeof text, "unicli/%.*s", (int)(body - 1 - data - 12), data + 12);
        wts_client_store(s, text, body, len - (int)(body - data));
        reply_raw(ch, "UNICLI_OK");
    } else if (!strncmp((const char *)data, "UNICLI_INSTALLED ", 17)) {
        FILE *f;
        wts_client_path(s, "unicli.txt", path, sizeof path);
        if ((f = fopen(path, "w"))) {
            fprintf(f, "version=%.*s\nmain=%s\n", (int)strcspn((const char *)data + 17, "\n"), data + 17,
                    memchr(data, '\n', len) ? (char *)memchr(data, '\n', len) + 1 : "");
            fclose(f);
        }
        reply_raw(ch, "UNICLI_OK");
    } else reply_raw(ch, "UNICLI_UNKNOWN");
}

static void on_print_channel(wts_chan *ch, const unsigned char *data, int len)
{
    int off = 0;
    if (len >= 6 && !memcmp(data, "UNICLI", 6)) { wts_unicli(ch, data, len); return; }
    while (len - off >= 12) {
        int id, n;
        unsigned short code, want;
        const unsigned char *p = data + off + 12;
        char rel[64];
        memcpy(&id, data + off, 4);
        memcpy(&code, data + off + 4, 2);
        memcpy(&n, data + off + 6, 4);
        memcpy(&want, data + off + 10, 2);
        if (n < 0 || n > len - off - 12) n = len - off - 12;
        off += 12 + n;
        switch (code) {
        case 1: answer_file(ch, "version.txt", 0); break;
        case 5: answer_list(ch, "printers.txt", 0); break;
        case 6: answer_list(ch, "printers.txt", 1); break;
        case 8: answer_file(ch, "fonts.txt", 0); break;
        case 9: answer_printer_file(ch, "caps", p, n); break;
        case 10: answer_printer_file(ch, "devmode", p, n); break;
        case 14: answer_list(ch, "redirected.txt", 1); break;
        case 11: case 12: case 13: case 21: not_supported(ch, 1); break;
        case 20: not_supported(ch, 0); break;
        default:
            snprintf(rel, sizeof rel, "job%d/%03d_%d.bin", id, ++seq, code);
            wts_client_store(wts_chan_session(ch), rel, p, n);
            if (want) answer(ch, NULL, 0);
        }
    }
}

static int has_unicli(int session)
{
    char path[1024];
    return wts_client_path(session, "unicli.txt", path, sizeof path);
}

__attribute__((constructor)) static void register_print_channels(void)
{
    wts_register_channel("TSEMFD", on_print_channel, NULL);
    wts_register_channel("TSEMF", on_print_channel, NULL);
    wts_register_channel("TScheck", on_print_channel, NULL);
    wts_register_channel("TSPRDRD", on_print_channel, has_unicli);
    wts_register_channel("TSPRDR", on_print_channel, has_unicli);
}
