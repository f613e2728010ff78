/* Stand-in for the remote desktop client's end of 002's job channels TSrecv (static) and TSPDFD
 * (dynamic), behind the wtsapi32 stand-in (wtsclient.h). Every write is a gzip stream of a
 * 1024-byte header (text ending in "x!2#$", zero padded) followed by the file's bytes, if any.
 * The client undoes the gzip (Debian's gzip) and stores message n of a channel in its folder:
 *   received/<channel>/<nnn>.hdr   the header text without the terminator (key + command, or
 *                                  the document name of a file)
 *   received/<channel>/<nnn>.dat   the bytes after the header, when there are any
 * then answers as the client does: on the dynamic channel on that channel, on the static one on
 * TScheck. UniCli messages go to the UniCli handler (wts_unicli). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "wtsclient.h"

#define HEADER 1024

/* gunzip through Debian's gzip; returns malloc'd bytes, NULL when the data is not gzip */
static unsigned char *gunzip(const unsigned char *data, int len, int *out)
{
    char in[] = "/tmp/lannenor_chXXXXXX", cmd[128];
    unsigned char *buf = NULL;
    size_t n = 0, cap = 0, r;
    FILE *p;
    int fd = mkstemp(in);
    if (fd < 0) return NULL;
    if (write(fd, data, len) != len) { close(fd); unlink(in); return NULL; }
    close(fd);
    snprintf(cmd, sizeof cmd, "gzip -dc < %s 2>/dev/null", in);
    if ((p = popen(cmd, "r"))) {
        do {
            if (n == cap) buf = realloc(buf, cap = cap ? cap * 2 : 65536);
            r = fread(buf + n, 1, cap - n, p);
            n += r;
        } while (r > 0);
        if (pclose(p) != 0) { free(buf); buf = NULL; }
    }
    unlink(in);
    *out = (int)n;
    return buf;
}

static void on_job_channel(wts_chan *ch, const unsigned char *data, int len)
{
    int session = wts_chan_session(ch), n, seq = 0;
    const char *name = wts_chan_name(ch);
    char rel[128], path[1024], text[HEADER + 1], *end;
    unsigned char *plain;
    if (len >= 6 && !memcmp(data, "UNICLI", 6)) { wts_unicli(ch, data, len); return; }
    if (!(plain = gunzip(data, len, &n)) || n < HEADER) { free(plain); return; }
    do snprintf(rel, sizeof rel, "received/%s/%03d.hdr", name, ++seq);
    while (wts_client_path(session, rel, path, sizeof path));
    memcpy(text, plain, HEADER);
    text[HEADER] = 0;
    if ((end = strstr(text, "x!2#$"))) *end = 0;
    snprintf(rel, sizeof rel, "%s/%03d.hdr", name, seq);
    wts_client_store(session, rel, text, (int)strlen(text));
    if (n > HEADER) {
        snprintf(rel, sizeof rel, "%s/%03d.dat", name, seq);
        wts_client_store(session, rel, plain + HEADER, n - HEADER);
    }
    free(plain);
    wts_queue(session, wts_chan_dynamic(ch) ? name : "TScheck", "OK", 2);
}

__attribute__((constructor)) static void register_job_channels(void)
{
    wts_register_channel("TSrecv", on_job_channel, NULL);
    wts_register_channel("TSPDFD", on_job_channel, NULL);
}
