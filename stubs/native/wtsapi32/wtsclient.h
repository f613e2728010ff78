/* Stand-in for the remote desktop client behind the wtsapi32.dll stand-in (wtsapi32.c).
 * Replaces the client end of the virtual channels: a handler per channel name gets every
 * write on that channel and answers with wts_queue(). Settings come from the folder named by
 * the environment variable WTS_STUB_DIR (format: see wtsapi32.c). */
#ifndef WTSCLIENT_H
#define WTSCLIENT_H
#include <stddef.h>

typedef struct wts_chan wts_chan;
/* Called for each write on a channel of this name; data may be NULL when len is 0. */
typedef void (*wts_handler)(wts_chan *ch, const unsigned char *data, int len);

/* The hook: register a handler for a channel name, from a constructor in your own .c file:
 *   __attribute__((constructor)) static void reg(void) { wts_register_channel("TSrecv", on_recv, NULL); }
 * can_open(session) decides whether the client of that session opens the channel; NULL means
 * every session with a client. */
void wts_register_channel(const char *name, wts_handler on_write, int (*can_open)(int session));

int wts_chan_session(wts_chan *ch);
const char *wts_chan_name(wts_chan *ch);
int wts_chan_dynamic(wts_chan *ch);            /* opened by WTSVirtualChannelOpenEx with flag 1 */

/* Queues one message that a later WTSVirtualChannelRead on (session, channel) returns. */
void wts_queue(int session, const char *channel, const void *data, int len);
/* Path of a file in the session's client folder (WTS_STUB_DIR/<session>/rel); 1 when it exists. */
int wts_client_path(int session, const char *rel, char *path, size_t size);
/* Reads a whole client file (malloc'd, NUL-terminated, *len without the NUL); NULL when missing. */
unsigned char *wts_client_read(int session, const char *rel, int *len);
/* Stores data as WTS_STUB_DIR/<session>/received/rel, creating folders. */
void wts_client_store(int session, const char *rel, const void *data, int len);
/* The client's side of the UniCli update (client.c): for writes that begin with "UNICLI". */
void wts_unicli(wts_chan *ch, const unsigned char *data, int len);
#endif
