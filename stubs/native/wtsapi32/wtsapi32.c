/* Stand-in for Windows wtsapi32.dll (session queries and virtual channels), called functions
 * only. Sessions and their clients come from the folder named by WTS_STUB_DIR:
 *   sessions.txt   one session a line: <id> <winstation> <user> <domain> [<client name>]
 *                  ('-' for an empty field, '#' starts a comment)
 *   <id>/          present when the session has a client; the client's settings and what it
 *                  receives (see client.c). WTS_STUB_SESSION names the current session (-1).
 * A channel opens when the session has a client and a handler is registered for its name
 * (wtsclient.h); writes go to the handler, reads return what the client queued. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <errno.h>
#include "wtsclient.h"

#define MAX_HANDLERS 32

struct wts_chan { long id; int session; char name[32]; int dynamic; struct wts_chan *next; };
struct msg { int session; char name[32]; unsigned char *data; int len, off; struct msg *next; };
struct handler { char name[32]; wts_handler fn; int (*can_open)(int); };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static struct wts_chan *chans;
static struct msg *queue;
static struct handler handlers[MAX_HANDLERS];
static int nhandlers;
static long next_id = 0x100;

void wts_register_channel(const char *name, wts_handler fn, int (*can_open)(int))
{
    if (nhandlers == MAX_HANDLERS) return;
    snprintf(handlers[nhandlers].name, 32, "%s", name);
    handlers[nhandlers].fn = fn;
    handlers[nhandlers++].can_open = can_open;
}

int wts_chan_session(wts_chan *ch) { return ch->session; }
const char *wts_chan_name(wts_chan *ch) { return ch->name; }
int wts_chan_dynamic(wts_chan *ch) { return ch->dynamic; }

static int current_session(int session)
{
    const char *s = getenv("WTS_STUB_SESSION");
    return session == -1 && s ? atoi(s) : session;
}

int wts_client_path(int session, const char *rel, char *path, size_t size)
{
    struct stat st;
    const char *dir = getenv("WTS_STUB_DIR");
    snprintf(path, size, "%s/%d%s%s", dir ? dir : ".", session, *rel ? "/" : "", rel);
    return dir && stat(path, &st) == 0;
}

unsigned char *wts_client_read(int session, const char *rel, int *len)
{
    char path[1024];
    unsigned char *buf;
    FILE *f;
    long n;
    if (!wts_client_path(session, rel, path, sizeof path) || !(f = fopen(path, "rb"))) return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    n = (long)fread(buf, 1, n, f);
    fclose(f);
    buf[n] = 0;
    if (len) *len = (int)n;
    return buf;
}

void wts_client_store(int session, const char *rel, const void *data, int len)
{
    char path[1024], *p;
    FILE *f;
    wts_client_path(session, "received/", path, sizeof path);
    strncat(path, rel, sizeof path - strlen(path) - 1);
    for (p = strchr(path + 1, '/'); p; p = strchr(p + 1, '/')) { *p = 0; mkdir(path, 0777); *p = '/'; }
    if ((f = fopen(path, "wb"))) { fwrite(data, 1, len, f); fclose(f); }
}

/* Finds the session's line in sessions.txt: fields[0..4] = id, winstation, user, domain, client name. */
static int find_session(int session, char fields[5][256])
{
    char path[1024], line[1300];
    const char *dir = getenv("WTS_STUB_DIR");
    FILE *f;
    int found = 0;
    snprintf(path, sizeof path, "%s/sessions.txt", dir ? dir : ".");
    if (!dir || !(f = fopen(path, "r"))) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        int i, n;
        if (line[0] == '#') continue;
        for (i = 0; i < 5; i++) fields[i][0] = 0;
        n = sscanf(line, "%255s %255s %255s %255s %255s", fields[0], fields[1], fields[2], fields[3], fields[4]);
        if (n < 2 || atoi(fields[0]) != session) continue;
        for (i = 0; i < 5; i++) if (!strcmp(fields[i], "-")) fields[i][0] = 0;
        found = 1;
    }
    fclose(f);
    return found;
}

static void *copy_out(const void *data, int len, void **buffer, unsigned int *returned)
{
    *buffer = malloc(len);
    memcpy(*buffer, data, len);
    *returned = len;
    return *buffer;
}

int WTSQuerySessionInformation(void *server, int session, int info, void **buffer, unsigned int *returned)
{
    char fields[5][256], client[1024];
    int id, state;
    session = current_session(session);
    if (!find_session(session, fields)) return 0;
    switch (info) {
    case 4: id = session; copy_out(&id, 4, buffer, returned); return 1;                   /* WTSSessionId */
    case 5: copy_out(fields[2], strlen(fields[2]) + 1, buffer, returned); return 1;       /* WTSUserName */
    case 6: copy_out(fields[1], strlen(fields[1]) + 1, buffer, returned); return 1;       /* WTSWinStationName */
    case 7: copy_out(fields[3], strlen(fields[3]) + 1, buffer, returned); return 1;       /* WTSDomainName */
    case 8: state = wts_client_path(session, "", client, sizeof client) ? 0 : 4;          /* WTSConnectState */
        copy_out(&state, 4, buffer, returned); return 1;
    case 10: copy_out(fields[4], strlen(fields[4]) + 1, buffer, returned); return 1;      /* WTSClientName */
    }
    return 0;
}

void WTSFreeMemory(void *memory) { free(memory); }

void *WTSOpenServer(const char *name) { return (void *)1; }
void WTSCloseServer(void *server) { }

struct session_info { unsigned int id; char *winstation; int state; };

int WTSEnumerateSessions(void *server, int reserved, int version, void **info, unsigned int *count)
{
    char path[1024], line[1300], station[256], client[1024];
    const char *dir = getenv("WTS_STUB_DIR");
    struct session_info *list;
    size_t strings = 0;
    int n = 0, i = 0, id;
    char *text;
    FILE *f;
    snprintf(path, sizeof path, "%s/sessions.txt", dir ? dir : ".");
    if (!dir || !(f = fopen(path, "r"))) return 0;
    while (fgets(line, sizeof line, f))
        if (line[0] != '#' && sscanf(line, "%d %255s", &id, station) == 2) { n++; strings += strlen(station) + 1; }
    /* one block, so that WTSFreeMemory frees the array and its strings at once */
    list = malloc(n * sizeof *list + strings + 1);
    text = (char *)(list + n);
    rewind(f);
    while (i < n && fgets(line, sizeof line, f)) {
        if (line[0] == '#' || sscanf(line, "%d %255s", &id, station) != 2) continue;
        list[i].id = id;
        list[i].winstation = strcpy(text, station);
        text += strlen(station) + 1;
        list[i++].state = wts_client_path(id, "", client, sizeof client) ? 0 : 4; /* WTSActive / WTSDisconnected */
    }
    fclose(f);
    *info = list;
    *count = n;
    return 1;
}

static struct handler *find_handler(const char *name)
{
    int i;
    for (i = 0; i < nhandlers; i++) if (!strcmp(handlers[i].name, name)) return &handlers[i];
    return NULL;
}

static struct wts_chan *find_chan(void *handle)
{
    struct wts_chan *c;
    for (c = chans; c && c->id != (long)handle; c = c->next);
    return c;
}

void *WTSVirtualChannelOpenEx(int session, const char *name, int flags)
{
    char client[1024];
    struct handler *h = find_handler(name);
    struct wts_chan *c;
    session = current_session(session);
    if (!h || !wts_client_path(session, "", client, sizeof client) || (h->can_open && !h->can_open(session))) return NULL;
    c = calloc(1, sizeof *c);
    c->session = session;
    snprintf(c->name, sizeof c->name, "%s", name);
    c->dynamic = flags & 1;
    pthread_mutex_lock(&lock);
    c->id = next_id++;
    c->next = chans;
    chans = c;
    pthread_mutex_unlock(&lock);
    return (void *)c->id;
}

void *WTSVirtualChannelOpen(void *server, int session, const char *name)
{
    return WTSVirtualChannelOpenEx(session, name, 0);
}

int WTSVirtualChannelClose(void *handle)
{
    struct wts_chan **p, *c;
    struct msg **m, *old;
    pthread_mutex_lock(&lock);
    for (p = &chans; *p && (*p)->id != (long)handle; p = &(*p)->next);
    if (!(c = *p)) { pthread_mutex_unlock(&lock); return 0; }
    *p = c->next;
    for (m = &queue; *m;)    /* what the client queued for this channel goes with it */
        if ((*m)->session == c->session && !strcmp((*m)->name, c->name)) { old = *m; *m = old->next; free(old->data); free(old); }
        else m = &(*m)->next;
    pthread_mutex_unlock(&lock);
    free(c);
    return 1;
}

void wts_queue(int session, const char *channel, const void *data, int len)
{
    struct msg *m = calloc(1, sizeof *m), **p;
    m->session = session;
    snprintf(m->name, sizeof m->name, "%s", channel);
    m->data = malloc(len > 0 ? len : 1);
    memcpy(m->data, data, len);
    m->len = len;
    pthread_mutex_lock(&lock);
    for (p = &queue; *p; p = &(*p)->next);
    *p = m;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&lock);
}

int WTSVirtualChannelWrite(void *handle, const unsigned char *data, unsigned int len, unsigned int *written)
{
    struct wts_chan *c;
    pthread_mutex_lock(&lock);
    c = find_chan(handle);
    pthread_mutex_unlock(&lock);
    if (written) *written = 0;
    if (!c) return 0;
    if (len > 0) find_handler(c->name)->fn(c, data, (int)len);
    if (written) *written = len;
    return 1;
}

int WTSVirtualChannelRead(void *handle, unsigned int timeout, unsigned char *buf, unsigned int size, unsigned int *read)
{
    struct timespec until;
    struct wts_chan *c;
    struct msg **p, *m;
    int n;
    *read = 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout / 1000;
    until.tv_nsec += (timeout % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&lock);
    for (;;) {
        if (!(c = find_chan(handle))) { pthread_mutex_unlock(&lock); return 0; }
        for (p = &queue; *p && ((*p)->session != c->session || strcmp((*p)->name, c->name)); p = &(*p)->next);
        if (*p) break;
        if (pthread_cond_timedwait(&arrived, &lock, &until) == ETIMEDOUT) { pthread_mutex_unlock(&lock); return 0; }
    }
    m = *p;
    n = m->len - m->off < (int)size ? m->len - m->off : (int)size;
    memcpy(buf, m->data + m->off, n);
    m->off += n;
    if (m->off == m->len) { *p = m->next; free(m->data); free(m); }
    pthread_mutex_unlock(&lock);
    *read = n;
    return 1;
}
