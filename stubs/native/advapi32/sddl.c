/* Stand-in for advapi32.dll: the SDDL conversions (string security descriptor <-> binary
 * self-relative security descriptor with owner, group and DACL). Unsuffixed and A names take
 * UTF-8 strings, W names UTF-16. The result is freed with LocalFree (kernel32 stand-in). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_ACL 1336
#define ERROR_INVALID_SID 1337

static const struct { const char *alias, *sid; } sids[] = {
    { "WD", "S-1-1-0" }, { "CO", "S-1-3-0" }, { "CG", "S-1-3-1" }, { "AN", "S-1-5-7" },
    { "IU", "S-1-5-4" }, { "AU", "S-1-5-11" }, { "SY", "S-1-5-18" }, { "LS", "S-1-5-19" },
    { "NS", "S-1-5-20" }, { "BA", "S-1-5-32-544" }, { "BU", "S-1-5-32-545" }, { "BG", "S-1-5-32-546" },
    { "PU", "S-1-5-32-547" }, { "AO", "S-1-5-32-548" }, { "SO", "S-1-5-32-549" }, { "PO", "S-1-5-32-550" },
    { "BO", "S-1-5-32-551" }, { "RD", "S-1-5-32-555" }, { "AC", "S-1-15-2-1" },
};
static const struct { const char *name; uint32_t mask; } rights[] = {
    { "GA", 0x10000000 }, { "GR", 0x80000000 }, { "GW", 0x40000000 }, { "GX", 0x20000000 },
    { "RC", 0x20000 }, { "SD", 0x10000 }, { "WD", 0x40000 }, { "WO", 0x80000 },
    { "RP", 0x10 }, { "WP", 0x20 }, { "CC", 0x1 }, { "DC", 0x2 }, { "LC", 0x4 }, { "SW", 0x8 },
    { "LO", 0x80 }, { "DT", 0x40 }, { "CR", 0x100 },
};
static const struct { const char *name; uint8_t flag; } aceflags[] = {
    { "OI", 0x1 }, { "CI", 0x2 }, { "NP", 0x4 }, { "IO", 0x8 }, { "ID", 0x10 }, { "SA", 0x40 }, { "FA", 0x80 },
};
static const char *acetypes[] = { "A", "D", "AU", "AL" };
#define COUNT(a) (sizeof a / sizeof a[0])

/* Writes the binary SID for "S-1-..." or an alias at out; returns its length, 0 when invalid. */
static int sid_from_string(const char *s, size_t n, unsigned char *out)
{
    char buf[200];
    if (n >= sizeof buf) return 0;
    memcpy(buf, s, n);
    buf[n] = 0;
    for (size_t i = 0; i < COUNT(sids); i++)
        if (!strcmp(buf, sids[i].alias)) { snprintf(buf, sizeof buf, "%s", sids[i].sid); break; }
    if (strncmp(buf, "S-1-", 4)) return 0;
    char *p = buf + 4, *end;
    uint64_t auth = strtoull(p, &end, 10);
    if (end == p) return 0;
    int count = 0;
    out[0] = 1;
    for (int i = 0; i < 6; i++) out[2 + i] = auth >> (8 * (5 - i));
    while (*end == '-' && count < 15) {
        p = end + 1;
        uint32_t sub = strtoul(p, &end, 10);
        if (end == p) return 0;
        memcpy(out + 8 + 4 * count++, &sub, 4);
    }
    if (*end) return 0;
    out[1] = count;
    return 8 + 4 * count;
}

static void sid_to_string(const unsigned char *sid, char *out, size_t n)
{
    uint64_t auth = 0;
    for (int i = 0; i < 6; i++) auth = auth << 8 | sid[2 + i];
    int len = snprintf(out, n, "S-%u-%llu", sid[0], (unsigned long long)auth);
    for (int i = 0; i < sid[1]; i++) {
        uint32_t sub;
        memcpy(&sub, sid + 8 + 4 * i, 4);
        len += snprintf(out + len, n - len, "-%u", sub);
    }
    for (size_t i = 0; i < COUNT(sids); i++)
        if (!strcmp(out, sids[i].sid)) { snprintf(out, n, "%s", sids[i].alias); break; }
}

static void put16(unsigned char *p, uint16_t v) { memcpy(p, &v, 2); }
static void put32(unsigned char *p, uint32_t v) { memcpy(p, &v, 4); }

/* Parses "(type;flags;rights;;;sid)" ACEs from s into an ACL at out; returns its size, 0 on error. */
static int parse_acl(const char *s, const char **rest, unsigned char *out)
{
    int size = 8, count = 0;
    while (*s && *s != '(' && s[1] != ':') s++;  /* ACL flags such as P, AI */
    while (*s == '(') {
        const char *f[6];
        int i = 0;
        f[0] = ++s;
        while (*s && *s != ')') if (*s++ == ';' && i < 5) f[++i] = s;
        if (*s != ')' || i != 5) return 0;
        unsigned char *ace = out + size;
        if (size + 8 + 68 > 4096) return 0;
        size_t tlen = f[1] - f[0] - 1;
        int type = -1;
        for (size_t t = 0; t < COUNT(acetypes); t++)
            if (strlen(acetypes[t]) == tlen && !strncmp(f[0], acetypes[t], tlen)) type = t;
        if (type < 0) return 0;
        uint8_t flags = 0;
        for (const char *c = f[1]; c + 1 < f[2]; c += 2) {
            size_t k = 0;
            while (k < COUNT(aceflags) && strncmp(c, aceflags[k].name, 2)) k++;
            if (k == COUNT(aceflags)) return 0;
            flags |= aceflags[k].flag;
        }
        uint32_t mask = 0;
        if (!strncmp(f[2], "0x", 2)) mask = strtoul(f[2], NULL, 16);
        else for (const char *c = f[2]; c + 1 < f[3]; c += 2) {
            size_t k = 0;
            while (k < COUNT(rights) && strncmp(c, rights[k].name, 2)) k++;
            if (k == COUNT(rights)) return 0;
            mask |= rights[k].mask;
        }
        int sidlen = sid_from_string(f[5], s - f[5], ace + 8);
        if (!sidlen) return 0;
        ace[0] = type;
        ace[1] = flags;
        put16(ace + 2, 8 + sidlen);
        put32(ace + 4, mask);
        size += 8 + sidlen;
        count++;
        s++;
    }
    out[0] = 2;
    put16(out + 2, size);
    put16(out + 4, count);
    *rest = s;
    return size;
}

static int string_to_sd(const char *sddl, void **psd, uint32_t *plen)
{
    unsigned char *sd = calloc(1, 20 + 2 * 68 + 8 + 4096);
    int size = 20;
    uint16_t control = 0x8000;
    const char *s = sddl;
    while (*s) {
        char part = *s;
        if (s[1] != ':') goto bad;
        s += 2;
        if (part == 'O' || part == 'G') {
            size_t n = strcspn(s, ":");
            if (s[n] == ':') n--;   /* the next part's letter */
            int len = sid_from_string(s, n, sd + size);
            if (!len) goto bad;
            put32(sd + (part == 'O' ? 4 : 8), size);
            size += len;
            s += n;
        } else if (part == 'D' || part == 'S') {
            int len = parse_acl(s, &s, sd + size);
            if (!len) goto bad;
            put32(sd + (part == 'D' ? 16 : 12), size);
            control |= part == 'D' ? 0x4 : 0x10;
            size += len;
        } else goto bad;
    }
    sd[0] = 1;
    put16(sd + 2, control);
    *psd = sd;
    if (plen) *plen = size;
    return 1;
bad:
    free(sd);
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

static void acl_to_string(const unsigned char *acl, char *out, size_t n)
{
    uint16_t count;
    memcpy(&count, acl + 4, 2);
    const unsigned char *ace = acl + 8;
    size_t len = strlen(out);
    for (int i = 0; i < count; i++) {
        char flags[32] = "", mask[80] = "", sid[200];
        uint32_t m, left;
        uint16_t size;
        memcpy(&m, ace + 4, 4);
        memcpy(&size, ace + 2, 2);
        for (size_t k = 0; k < COUNT(aceflags); k++) if (ace[1] & aceflags[k].flag) strcat(flags, aceflags[k].name);
        left = m;
        for (size_t k = 0; k < COUNT(rights); k++) if ((left & rights[k].mask) == rights[k].mask) { strcat(mask, rights[k].name); left &= ~rights[k].mask; }
        if (left) snprintf(mask, sizeof mask, "0x%x", m);
        sid_to_string(ace + 8, sid, sizeof sid);
        len += snprintf(out + len, n - len, "(%s;%s;%s;;;%s)", ace[0] < COUNT(acetypes) ? acetypes[ace[0]] : "A", flags, mask, sid);
        ace += size;
    }
}

/* info: 1 owner, 2 group, 4 DACL, 8 SACL. */
static char *sd_to_string(const unsigned char *sd, uint32_t info)
{
    if (!sd || sd[0] != 1) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    char *out = calloc(1, 65536);
    uint32_t off[4];
    memcpy(off, sd + 4, 16);   /* owner, group, SACL, DACL */
    char sid[200];
    if ((info & 1) && off[0]) { sid_to_string(sd + off[0], sid, sizeof sid); strcat(out, "O:"); strcat(out, sid); }
    if ((info & 2) && off[1]) { sid_to_string(sd + off[1], sid, sizeof sid); strcat(out, "G:"); strcat(out, sid); }
    if ((info & 4) && off[3]) { strcat(out, "D:"); acl_to_string(sd + off[3], out, 65536); }
    if ((info & 8) && off[2]) { strcat(out, "S:"); acl_to_string(sd + off[2], out, 65536); }
    return out;
}

/* UTF-16 helpers of the winspool stand-in, repeated here so this library stands alone. */
static char *to8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n + 1);
    for (size_t i = 0; i <= n; i++) s[i] = w[i] < 0x80 ? (char)w[i] : '?';
    return s;
}
static uint16_t *to16(const char *s)
{
    size_t n = strlen(s);
    uint16_t *w = malloc((n + 1) * 2);
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i];
    return w;
}

int ConvertStringSecurityDescriptorToSecurityDescriptor(const char *sddl, uint32_t rev, void **psd, uint32_t *plen)
{
    if (!sddl || rev != 1 || !psd) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return string_to_sd(sddl, psd, plen);
}
int ConvertStringSecurityDescriptorToSecurityDescriptorA(const char *sddl, uint32_t rev, void **psd, uint32_t *plen)
{
    return ConvertStringSecurityDescriptorToSecurityDescriptor(sddl, rev, psd, plen);
}
int ConvertStringSecurityDescriptorToSecurityDescriptorW(const uint16_t *sddl, uint32_t rev, void **psd, uint32_t *plen)
{
    if (!sddl) { errno = ERROR_INVALID_PARAMETER; return 0; }
    char *s = to8(sddl);
    int ok = ConvertStringSecurityDescriptorToSecurityDescriptor(s, rev, psd, plen);
    free(s);
    return ok;
}

int ConvertSecurityDescriptorToStringSecurityDescriptor(const void *sd, uint32_t rev, uint32_t info, char **out, uint32_t *len)
{
    if (rev != 1 || !out) { errno = ERROR_INVALID_PARAMETER; return 0; }
    *out = sd_to_string(sd, info);
    if (!*out) return 0;
    if (len) *len = strlen(*out) + 1;
    return 1;
}
int ConvertSecurityDescriptorToStringSecurityDescriptorA(const void *sd, uint32_t rev, uint32_t info, char **out, uint32_t *len)
{
    return ConvertSecurityDescriptorToStringSecurityDescriptor(sd, rev, info, out, len);
}
int ConvertSecurityDescriptorToStringSecurityDescriptorW(const void *sd, uint32_t rev, uint32_t info, uint16_t **out, uint32_t *len)
{
    char *s;
    if (!ConvertSecurityDescriptorToStringSecurityDescriptor(sd, rev, info, &s, len)) return 0;
    *out = to16(s);
    free(s);
    return 1;
}
