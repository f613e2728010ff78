/* Stand-in for vdp_rdpvcbridge.dll (the PCoIP/Blast virtual-channel bridge), replacing the host's
 * library on this machine. Only the functions that the code calls are here.
 * It works over the wtsapi32 stand-in (linked in, one copy per process): a PCoIP session is one
 * whose winstation in WTS_STUB_DIR/sessions.txt begins with "vmware-rds". On such a session a
 * channel that the stand-in client serves is opened through wtsapi32, so it reaches the same
 * client (005's print protocol, 002's TSrecv) and its handle reads through either library. Any
 * other channel still opens on a PCoIP session; a write on it succeeds only when the session has a
 * client (its folder WTS_STUB_DIR/<id>/), and the bytes are dropped. A close answers true once for
 * a handle this bridge opened, false for any other. */
#include <dlfcn.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "wtsapi32/wtsclient.h"

int WTSQuerySessionInformation(void *server, int session, int info, void **buffer, unsigned int *returned);
void WTSFreeMemory(void *memory);
void *WTSVirtualChannelOpen(void *server, int session, const char *name);
int WTSVirtualChannelClose(void *handle);
int WTSVirtualChannelWrite(void *handle, const void *data, unsigned int len, unsigned int *written);
int WTSVirtualChannelRead(void *handle, unsigned int timeout, void *buf, unsigned int size, unsigned int *read);

/* handle: the wtsapi32 handle of a channel the client serves (forwarded), else the node itself */
typedef struct vchan { void *handle; int session, forwarded; char name[64]; struct vchan *next; } vchan;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static vchan *chans;

static vchan *find(void *handle)
{
    vchan *c;
    pthread_mutex_lock(&lock);
    for (c = chans; c && c->handle != handle; c = c->next);
    pthread_mutex_unlock(&lock);
    return c;
}

int VDP_IsPCoIPSession(int session)
{
    void *station;
    unsigned int n;
    int pcoip;
    if (!WTSQuerySessionInformation(NULL, session, 6, &station, &n)) return 0;   /* WTSWinStationName */
    pcoip = !strncasecmp(station, "vmware-rds", 10);
    WTSFreeMemory(station);
    return pcoip;
}

void *VDP_VirtualChannelOpen(void *hwnd, int session, const char *name)
{
    vchan *c;
    if (!name || !VDP_IsPCoIPSession(session)) return NULL;
    c = calloc(1, sizeof *c);
    c->session = session;
    snprintf(c->name, sizeof c->name, "%s", name);
    c->handle = WTSVirtualChannelOpen(NULL, session, name);
    c->forwarded = c->handle != NULL;
    if (!c->forwarded) c->handle = c;
    pthread_mutex_lock(&lock);
    c->next = chans;
    chans = c;
    pthread_mutex_unlock(&lock);
    return c->handle;
}

int VDP_VirtualChannelWrite(void *vc, const void *buffer, int len, int *written)
{
    vchan *c = find(vc);
    char client[1024];
    *written = 0;
    if (!c || len < 0) return 0;
    if (c->forwarded) return WTSVirtualChannelWrite(vc, buffer, (unsigned)len, (unsigned *)written);
    if (!wts_client_path(c->session, "", client, sizeof client)) return 0;
    *written = len;
    return 1;
}

int VDP_VirtualChannelRead(void *vc, int timeout, void *buffer, int size, unsigned int *read)
{
    vchan *c = find(vc);
    *read = 0;
    return c && c->forwarded && WTSVirtualChannelRead(vc, (unsigned)timeout, buffer, (unsigned)size, read);
}

/* Mono wraps only file handles of its own file layer, so in a Mono process the handle is opened
 * by Mono (System.IO.MonoIO.Open, through its embedding API); elsewhere it is the descriptor. */
static void *open_handle(const char *path)
{
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*klass)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*desc)(const char *, int) = dlsym(RTLD_DEFAULT, "mono_method_desc_new");
    void *(*method)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_method_desc_search_in_class");
    void *(*domain)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*string)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_string_new");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    int mode = 4, access = 3, share = 3, options = 0, error = 0;       /* OpenOrCreate, ReadWrite */
    void *args[6] = { NULL, &mode, &access, &share, &options, &error }, *open_method, *result, *exc = NULL;
    if (!corlib || !klass || !desc || !method || !domain || !string || !invoke || !unbox)
        return (void *)(long)open(path, O_RDWR | O_CREAT, 0666);
    open_method = method(desc("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,"
                              "System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1),
                         klass(corlib(), "System.IO", "MonoIO"));
    args[0] = string(domain(), path);
    result = open_method ? invoke(open_method, NULL, args, &exc) : NULL;
    return result && !exc && !error ? *(void **)unbox(result) : (void *)-1L;
}

/* WTSVirtualFileHandle (1): a file handle of a channel the client serves; what is written through
 * it lands in the client's folder as received/<channel>.file. */
int VDP_VirtualChannelQuery(void *vc, int info, void **buffer, unsigned int *returned)
{
    vchan *c = find(vc);
    char path[1024], rel[128];
    void *handle;
    *returned = 0;
    if (!c || !c->forwarded || info != 1) return 0;
    snprintf(rel, sizeof rel, "%s.file", c->name);
    wts_client_store(c->session, rel, "", 0);
    wts_client_path(c->session, "received/", path, sizeof path);
    strncat(path, rel, sizeof path - strlen(path) - 1);
    if ((handle = open_handle(path)) == (void *)-1L) return 0;
    *buffer = malloc(sizeof handle);
    memcpy(*buffer, &handle, sizeof handle);
    *returned = sizeof handle;
    return 1;
}

int VDP_VirtualChannelClose(void *vc)
{
    vchan **p, *c;
    pthread_mutex_lock(&lock);
    for (p = &chans; *p && (*p)->handle != vc; p = &(*p)->next);
    if ((c = *p)) *p = c->next;
    pthread_mutex_unlock(&lock);
    if (!c) return 0;
    if (c->forwarded) WTSVirtualChannelClose(vc);
    free(c);
    return 1;
}

void VDP_FreeMemory(void *p) { free(p); }
