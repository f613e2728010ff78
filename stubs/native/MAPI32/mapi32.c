/* Stand-in for Windows MAPI32.DLL (Simple MAPI), called function only: MAPISendMail. The mail
 * program it stands for is not here; the message, with each attached file's bytes, is written as
 * one MIME message (<n>.eml) into the outbox folder named by MAPI_OUTBOX (default /tmp/mapi-outbox),
 * as a mail program's outbox would hold it. Returns SUCCESS_SUCCESS (0), or MAPI_E_FAILURE (2)
 * when the message or an attachment cannot be written or read. Windows paths ('\\') are read
 * as '/' paths, as MONO_IOMAP does for the managed side. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t ulReserved, flFlags, nPosition; char *lpszPathName, *lpszFileName; void *lpFileType; } MapiFileDesc;
typedef struct {
    uint32_t ulReserved; char *lpszSubject, *lpszNoteText, *lpszMessageType, *lpszDateReceived, *lpszConversationID;
    uint32_t flFlags; void *lpOriginator; uint32_t nRecipCount; void *lpRecips; uint32_t nFileCount; MapiFileDesc *lpFiles;
} MapiMessage;

static void base64(FILE *out, const unsigned char *d, size_t n)
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        fputc(t[v >> 18 & 63], out); fputc(t[v >> 12 & 63], out);
        fputc(i + 1 < n ? t[v >> 6 & 63] : '=', out); fputc(i + 2 < n ? t[v & 63] : '=', out);
        if ((i / 3 + 1) % 19 == 0) fputs("\r\n", out);
    }
    fputs("\r\n", out);
}

uint32_t MAPISendMail(uintptr_t session, uintptr_t hwnd, MapiMessage *m, uint32_t flags, uint32_t reserved)
{
    const char *dir = getenv("MAPI_OUTBOX");
    char path[4096];
    if (!dir || !*dir) dir = "/tmp/mapi-outbox";
    mkdir(dir, 0777);
    for (int n = 1; ; n++) {
        struct stat st;
        snprintf(path, sizeof path, "%s/%d.eml", dir, n);
        if (stat(path, &st) != 0) break;
    }
    FILE *out = fopen(path, "wb");
    if (!out) return 2;
    fprintf(out, "Subject: %s\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"mapi-part\"\r\n\r\n",
            m->lpszSubject ? m->lpszSubject : "");
    fprintf(out, "--mapi-part\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n%s\r\n", m->lpszNoteText ? m->lpszNoteText : "");
    int failed = 0;
    for (uint32_t i = 0; i < m->nFileCount; i++) {
        MapiFileDesc *f = &m->lpFiles[i];
        char name[4096];
        snprintf(name, sizeof name, "%s", f->lpszPathName ? f->lpszPathName : "");
        for (char *c = name; *c; c++) if (*c == '\\') *c = '/';
        FILE *in = fopen(name, "rb");
        if (!in) { failed = 1; continue; }
        fseek(in, 0, SEEK_END); long len = ftell(in); fseek(in, 0, SEEK_SET);
        unsigned char *data = malloc(len > 0 ? len : 1);
        size_t got = fread(data, 1, len, in);
        fclose(in);
        fprintf(out, "--mapi-part\r\nContent-Type: application/octet-stream\r\nContent-Transfer-Encoding: base64\r\n"
                     "Content-Disposition: attachment; filename=\"%s\"\r\n\r\n", f->lpszFileName ? f->lpszFileName : "");
        base64(out, data, got);
        free(data);
    }
    fputs("--mapi-part--\r\n", out);
    fclose(out);
    return failed ? 2 : 0;
}
