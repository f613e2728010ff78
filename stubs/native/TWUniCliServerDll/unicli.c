/* Stand-in for TWUniCliServerDll.dll, the server side of the client component (UniCli) update,
 * with the functions UniCliUpdate calls. The config file (UTF-16 path, backslashes allowed) holds
 *   version=<component version>   main=<main library path on the client>   file=<file to send>
 * (file paths relative to the config's folder). The exchange: UNICLI_GET_VERSION -> the client
 * answers UNICLI_VERSION <v>; when <v> differs, one UNICLI_FILE <name>\n<bytes> a file and then
 * UNICLI_INSTALLED <version>\n<main>, each answered UNICLI_OK. Any other answer ends it failed. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_FILES 16

struct updater {
    int step, nfiles, ok;           /* step: 0 version asked next, 1.. files, then installed, -1 done */
    int waiting;
    char dir[1024], version[64], main[600], files[MAX_FILES][260], error[512];
    unsigned char *out;
};

static void finish(struct updater *u, int ok, const char *error)
{
    u->step = -1;
    u->ok = ok;
    snprintf(u->error, sizeof u->error, "%.511s", error);
}

void *UniCliInitializeByFile(const unsigned short *cfg, int doLog, int sessionId)
{
    struct updater *u = calloc(1, sizeof *u);
    char path[1024], line[1024], *slash;
    int n = 0;
    FILE *f;
    while (cfg && cfg[n] && n < (int)sizeof path - 1) { path[n] = cfg[n] == '\\' ? '/' : (char)cfg[n]; n++; }
    path[n] = 0;
    if (!(f = fopen(path, "r"))) {
        snprintf(line, sizeof line, "Cannot read the configuration file %.900s", path);
        finish(u, 0, line);
        return u;
    }
    snprintf(u->dir, sizeof u->dir, "%s", path);
    if ((slash = strrchr(u->dir, '/'))) slash[1] = 0; else u->dir[0] = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "version=", 8)) snprintf(u->version, sizeof u->version, "%.63s", line + 8);
        else if (!strncmp(line, "main=", 5)) snprintf(u->main, sizeof u->main, "%.599s", line + 5);
        else if (!strncmp(line, "file=", 5) && u->nfiles < MAX_FILES) snprintf(u->files[u->nfiles++], 260, "%.259s", line + 5);
    }
    fclose(f);
    return u;
}

int UniCliWhatToSend(struct updater *u, unsigned char **data, long *len)
{
    char head[1000], path[1300];
    if (!u || u->step < 0 || u->waiting) return 0;
    free(u->out);
    u->out = NULL;
    if (u->step == 0) {
        u->out = (unsigned char *)strdup("UNICLI_GET_VERSION");
        *len = strlen((char *)u->out) + 1;
    } else if (u->step <= u->nfiles) {
        const char *name = u->files[u->step - 1], *base = strrchr(name, '/');
        long size;
        FILE *f;
        snprintf(path, sizeof path, "%s%s", name[0] == '/' ? "" : u->dir, name);
        if (!(f = fopen(path, "rb"))) { snprintf(head, sizeof head, "Cannot read %.900s", path); finish(u, 0, head); return 0; }
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        fseek(f, 0, SEEK_SET);
        snprintf(head, sizeof head, "UNICLI_FILE %s\n", base ? base + 1 : name);
        u->out = malloc(strlen(head) + size);
        memcpy(u->out, head, strlen(head));
        *len = strlen(head) + fread(u->out + strlen(head), 1, size, f);
        fclose(f);
    } else {
        snprintf(head, sizeof head, "UNICLI_INSTALLED %s\n%s", u->version, u->main);
        u->out = (unsigned char *)strdup(head);
        *len = strlen(head) + 1;
    }
    *data = u->out;
    u->waiting = 1;
    return 1;
}

int UniCliReportAnswer(struct updater *u, const char *data, long len)
{
    char answer[256], error[128];
    if (!u || !u->waiting) return 0;
    u->waiting = 0;
    snprintf(answer, sizeof answer, "%.*s", (int)(len < 255 ? len : 255), data);
    if (u->step == 0 && !strncmp(answer, "UNICLI_VERSION ", 15)) {
        if (!strcmp(answer + 15, u->version)) finish(u, 1, "");
        else u->step = 1;
        return 1;
    }
    if (u->step > 0 && !strcmp(answer, "UNICLI_OK")) {
        if (u->step++ > u->nfiles) finish(u, 1, "");
        return 1;
    }
    snprintf(error, sizeof error, "The client did not answer as a UniCli client (step %d)", u->step);
    finish(u, 0, error);
    return 0;
}

int UniCliIsSuccessfullyFinished(struct updater *u, void **token, unsigned short *errStr, long *errLen)
{
    long i;
    if (!u) return 0;
    if (token) *token = NULL;
    if (!u->ok && u->step >= 0 && !u->error[0]) snprintf(u->error, sizeof u->error, "The update did not finish");
    for (i = 0; errStr && i < *errLen - 1 && u->error[i]; i++) errStr[i] = (unsigned char)u->error[i];
    if (errStr && *errLen > 0) errStr[i] = 0;
    return u->ok && u->step < 0;
}

void UniCliClose(struct updater *u)
{
    if (u) free(u->out);
    free(u);
}
