/* Spooler job functions of the winspool.drv stand-in (GetJob, SetJob), over its own job table:
 * a job is the file $WINSPOOL_STORE/jobs/<printer>/<job id>, holding the document name; a run or
 * test makes the file for the job the spooler would hold. SetJob with JOB_CONTROL_CANCEL (3) or
 * JOB_CONTROL_DELETE (5) removes the job; GetJob levels 1 and 2 report it (ANSI strings). */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "winspool.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

static int job_path(intptr_t h, int job, char *path, size_t size)
{
    const char *name = ws_handle_name(h), *dir = getenv("WINSPOOL_STORE");
    char printer[WS_NAME], *p;
    if (!name) return 0;
    snprintf(printer, sizeof printer, "%s", name);
    for (p = printer; *p; p++) if (*p == '/') *p = '_';
    snprintf(path, size, "%s/jobs/%s/%d", dir ? dir : "/var/lib/winspool", printer, job);
    return 1;
}

struct job1 { int id; char *printer, *machine, *user, *document, *datatype, *status_text;
              int status, priority, position, total_pages, pages_printed; short submitted[8]; };
struct job2 { int id; char *printer, *machine, *user, *document, *notify, *datatype, *processor,
              *parameters, *driver; void *devmode; char *status_text; void *sd; int status, priority,
              position, start, until, total_pages, size; short submitted[8]; int time, pages_printed; };

int GetJobA(intptr_t h, int job, int level, unsigned char *buf, int size, int *needed)
{
    char path[1200], doc[WS_NAME] = "";
    const char *printer = ws_handle_name(h);
    int fixed = level == 1 ? sizeof(struct job1) : sizeof(struct job2), n;
    FILE *f;
    *needed = 0;
    if ((level != 1 && level != 2) || !job_path(h, job, path, sizeof path) || !(f = fopen(path, "r"))) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (!fgets(doc, sizeof doc, f)) doc[0] = 0;
    fclose(f);
    doc[strcspn(doc, "\r\n")] = 0;
    n = fixed + (int)strlen(printer) + 1 + (int)strlen(doc) + 1;
    *needed = n;
    if (!buf || size < n) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    memset(buf, 0, fixed);
    char *s = (char *)buf + fixed;
    strcpy(s, printer);
    char *d = s + strlen(s) + 1;
    strcpy(d, doc);
    if (level == 1) { struct job1 *j = (struct job1 *)buf; j->id = job; j->printer = s; j->document = d; j->status = 8; }
    else { struct job2 *j = (struct job2 *)buf; j->id = job; j->printer = s; j->document = d; j->status = 8; }
    return 1;
}

int GetJob(intptr_t h, int job, int level, unsigned char *buf, int size, int *needed)
{
    return GetJobA(h, job, level, buf, size, needed);
}

int SetJobA(intptr_t h, int job, int level, void *info, int command)
{
    char path[1200];
    if (!job_path(h, job, path, sizeof path)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (command == 3 || command == 5) {
        if (remove(path) != 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    }
    return 1;
}

int SetJob(intptr_t h, int job, int level, void *info, int command) { return SetJobA(h, job, level, info, command); }
int SetJobW(intptr_t h, int job, int level, void *info, int command) { return SetJobA(h, job, level, info, command); }
