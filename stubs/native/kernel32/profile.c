/* Stand-in for kernel32.dll: the private-profile (INI file) functions the code P/Invokes
 * (DaldeRex.IniFile and the logger's settings in 002/005/006, 003's printers.txt, 002's job list):
 * GetPrivateProfileString, WritePrivateProfileString, GetPrivateProfileSection. The DllImports
 * give no CharSet, so Mono passes UTF-8 strings. They really read and write the INI file:
 * `\` in a path becomes `/` and a drive letter is dropped (MONO_IOMAP does not reach native
 * code); section and key names match without regard to case; a missing file reads as empty;
 * a write creates the file but not its folder. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *map_path(const char *p)
{
    if (p && isalpha((unsigned char)p[0]) && p[1] == ':')
        p += 2;
    char *s = strdup(p ? p : "");
    for (char *c = s; *c; c++)
        if (*c == '\\')
            *c = '/';
    return s;
}

/* The file as NUL-terminated lines (array ends with NULL); a missing file gives no lines. */
static char **read_lines(const char *path, int *count)
{
    char *name = map_path(path);
    FILE *f = fopen(name, "rb");
    free(name);
    char **lines = calloc(1, sizeof(char *));
    *count = 0;
    if (!f)
        return lines;
    char *line = NULL;
    size_t cap = 0;
    ssize_t n;
    while ((n = getline(&line, &cap, f)) >= 0) {
        while (n > 0 && (line[n - 1] == '\n' || line[n - 1] == '\r'))
            line[--n] = 0;
        char *text = line;
        if (*count == 0 && strncmp(text, "\xEF\xBB\xBF", 3) == 0)
            text += 3;
        lines = realloc(lines, (*count + 2) * sizeof(char *));
        lines[(*count)++] = strdup(text);
        lines[*count] = NULL;
    }
    free(line);
    fclose(f);
    return lines;
}

static void free_lines(char **lines)
{
    for (char **l = lines; *l; l++)
        free(*l);
    free(lines);
}

/* Copies s without surrounding blanks into out (size n). */
static void trim_into(const char *s, size_t len, char *out, size_t n)
{
    while (len && isspace((unsigned char)*s)) { s++; len--; }
    while (len && isspace((unsigned char)s[len - 1])) len--;
    if (len >= n) len = n - 1;
    memcpy(out, s, len);
    out[len] = 0;
}

/* Section name of a "[name]" line into out, 1; else 0. */
static int section_of(const char *line, char *out, size_t n)
{
    while (isspace((unsigned char)*line)) line++;
    const char *end = strchr(line, ']');
    if (*line != '[' || !end)
        return 0;
    trim_into(line + 1, end - line - 1, out, n);
    return 1;
}

/* Key and value of a "key=value" line, 1; else 0 (comments, blanks). */
static int entry_of(const char *line, char *key, char *value, size_t n)
{
    const char *eq = strchr(line, '=');
    const char *s = line;
    while (isspace((unsigned char)*s)) s++;
    if (!eq || *s == ';')
        return 0;
    trim_into(line, eq - line, key, n);
    trim_into(eq + 1, strlen(eq + 1), value, n);
    size_t len = strlen(value);
    if (len >= 2 && (value[0] == '"' || value[0] == '\'') && value[len - 1] == value[0]) {
        memmove(value, value + 1, len - 2);
        value[len - 2] = 0;
    }
    return 1;
}

/* Appends s and its NUL to a list buffer; 0 once the buffer is full. */
static int append(char *buf, int size, int *used, const char *s)
{
    int len = (int)strlen(s);
    if (*used + len + 2 > size) {
        int room = size - *used - 2;
        if (room > 0) { memcpy(buf + *used, s, room); *used += room; }
        buf[(*used)++] = 0;
        return 0;
    }
    memcpy(buf + *used, s, len + 1);
    *used += len + 1;
    return 1;
}

/* Ends a list buffer with its second NUL; returns the count Windows gives (size - 2 if cut). */
static int end_list(char *buf, int size, int used, int complete)
{
    if (size < 2) { buf[0] = 0; return 0; }
    buf[used] = 0;
    if (used == 0) buf[1] = 0;
    return complete ? used : size - 2;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buf, int size, const char *path)
{
    char cur[1024] = "", k[4096], v[4096];
    int count, used = 0, in = 0, complete = 1;
    if (!buf || size <= 0)
        return 0;
    char **lines = read_lines(path, &count);
    for (char **l = lines; *l && complete; l++) {
        if (section_of(*l, cur, sizeof cur)) {
            in = section && strcasecmp(cur, section) == 0;
            if (!section)
                complete = append(buf, size, &used, cur);
            continue;
        }
        if (!in || !entry_of(*l, k, v, sizeof k))
            continue;
        if (!key) {
            complete = append(buf, size, &used, k);
        } else if (strcasecmp(k, key) == 0) {
            free_lines(lines);
            snprintf(buf, size, "%s", v);
            return (int)strlen(buf);
        }
    }
    free_lines(lines);
    if (!section || !key)
        return end_list(buf, size, used, complete);
    trim_into(def ? def : "", def ? strlen(def) : 0, v, sizeof v);
    snprintf(buf, size, "%s", v);
    return (int)strlen(buf);
}

int GetPrivateProfileSection(const char *section, char *buf, int size, const char *path)
{
    char cur[1024], k[4096], v[4096], kv[8200];
    int count, used = 0, in = 0, complete = 1;
    if (!buf || size <= 0)
        return 0;
    char **lines = read_lines(path, &count);
    for (char **l = lines; *l && complete; l++) {
        if (section_of(*l, cur, sizeof cur))
            in = section && strcasecmp(cur, section) == 0;
        else if (in && entry_of(*l, k, v, sizeof k)) {
            snprintf(kv, sizeof kv, "%s=%s", k, v);
            complete = append(buf, size, &used, kv);
        }
    }
    free_lines(lines);
    return end_list(buf, size, used, complete);
}

/* key NULL deletes the section, value NULL deletes the key; else the key is set or added. */
long WritePrivateProfileString(const char *section, const char *key, const char *value,
                               const char *path)
{
    char cur[1024], k[4096], v[4096];
    int count, in = 0, done = 0;
    if (!section || !path)
        return 0;
    char **lines = read_lines(path, &count);
    char *name = map_path(path);
    FILE *f = fopen(name, "wb");
    free(name);
    if (!f) {
        free_lines(lines);
        return 0;
    }
    for (char **l = lines; *l; l++) {
        if (section_of(*l, cur, sizeof cur)) {
            if (in && !done && key && value) {
                fprintf(f, "%s=%s\n", key, value);
                done = 1;
            }
            in = strcasecmp(cur, section) == 0;
            if (in && !key)
                continue;
        } else if (in && !key) {
            continue;
        } else if (in && !done && entry_of(*l, k, v, sizeof k) && strcasecmp(k, key) == 0) {
            if (value)
                fprintf(f, "%s=%s\n", key, value);
            done = 1;
            continue;
        }
        fprintf(f, "%s\n", *l);
    }
    if (!done && key && value) {
        if (!in)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
    }
    free_lines(lines);
    return fclose(f) == 0;
}
