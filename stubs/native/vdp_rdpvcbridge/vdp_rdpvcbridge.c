/* Stand-in for vdp_rdpvcbridge.dll (the PCoIP/Blast virtual-channel bridge), replacing the host's
 * library on this machine. Only the functions that the code calls are here.
 * Its settings are two environment variables, read at each call:
 *   VDP_SESSIONS  comma-separated ids of the PCoIP sessions it knows; a channel opens only on these
 *   VDP_CLIENTS   comma-separated ids of those sessions whose client listens on its channels;
 *                 a write on a channel of any other session fails. */
#include <stdlib.h>
#include <string.h>

typedef struct { int session; char name[64]; } channel_t;

static int listed(const char *var, int session)
{
    const char *p = getenv(var);
    char *end;
    while (p && *p) {
        long id = strtol(p, &end, 10);
        if (end != p && id == session) return 1;
        p = strchr(end, ',');
        if (p) p++;
    }
    return 0;
}

int VDP_IsPCoIPSession(int session) { return listed("VDP_SESSIONS", session); }

void *VDP_VirtualChannelOpen(void *hwnd, int session, const char *name)
{
    channel_t *c;
    if (!listed("VDP_SESSIONS", session) || !name) return NULL;
    c = calloc(1, sizeof *c);
    c->session = session;
    strncpy(c->name, name, sizeof c->name - 1);
    return c;
}

int VDP_VirtualChannelWrite(void *vc, const void *buffer, int len, int *written)
{
    channel_t *c = vc;
    *written = 0;
    if (!c || len < 0 || !listed("VDP_CLIENTS", c->session)) return 0;
    *written = len;
    return 1;
}

int VDP_VirtualChannelClose(void *vc) { free(vc); return vc != NULL; }

void VDP_FreeMemory(void *p) { free(p); }
