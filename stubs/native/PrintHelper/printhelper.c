/* Stand-in for PrintHelper.dll, the reader of a job's spool data that the print processor hands
 * over through its pipe. ReadSpoolFileFromPP("\\.\pipe\NAME", callback) reads the spool file that
 * stands for that pipe, TSPRINT_PIPE_DIR/NAME (default /tmp/NAME), and hands it to the callback in
 * chunks (pointer, byte count); a negative count marks the end of data, also when the file is
 * missing. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*spool_callback)(const void *data, int size);

void ReadSpoolFileFromPP(const char *pipe, spool_callback callback)
{
    char path[1024], buf[4096];
    const char *dir = getenv("TSPRINT_PIPE_DIR"), *name = strrchr(pipe, '\\');
    size_t n;
    FILE *f;
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp", name ? name + 1 : pipe);
    if ((f = fopen(path, "rb"))) {
        while ((n = fread(buf, 1, sizeof buf, f)) > 0) callback(buf, (int)n);
        fclose(f);
    }
    callback(NULL, -1);
}
