/* Stand-in for PrintHelperExt.dll: SetDefaultPrinterExt(printer, user, session) makes the printer
 * the default of that user, as CUPS keeps it: "Default <queue>" in ~user/.cups/lpoptions (the
 * queue is the printer name with the characters CUPS refuses turned into '_', as the winspool
 * stand-in names it). Returns 1 on success, 0 when the user has no home here. */
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <sys/stat.h>

static void narrow(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n < size - 4; w++) {
        unsigned c = *w;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

int SetDefaultPrinterExt(const uint16_t *printer, const uint16_t *user, int sessionId)
{
    char queue[256], name[256], path[1024], line[1024], *c, *kept = NULL;
    size_t size = 0;
    struct passwd *pw;
    FILE *f;
    narrow(printer, queue, sizeof queue);
    narrow(user, name, sizeof name);
    for (c = queue; *c; c++) if ((unsigned char)*c <= ' ' || strchr("/\\?'\"#", *c)) *c = '_';
    if (!*queue || !(pw = getpwnam(name))) return 0;
    snprintf(path, sizeof path, "%s/.cups", pw->pw_dir);
    mkdir(path, 0700);
    strcat(path, "/lpoptions");
    if ((f = fopen(path, "r"))) {     /* keep the other lines */
        while (fgets(line, sizeof line, f))
            if (strncmp(line, "Default ", 8)) { kept = realloc(kept, size + strlen(line) + 1); strcpy(kept + size, line); size += strlen(line); }
        fclose(f);
    }
    if (!(f = fopen(path, "w"))) { free(kept); return 0; }
    fprintf(f, "Default %s\n%s", queue, kept ? kept : "");
    fclose(f);
    free(kept);
    return 1;
}
