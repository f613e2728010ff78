/* Stand-in for advapi32.dll: LookupAccountName for the account Mono cannot look up, this
 * machine's own (its name gives the machine's SID, S-1-5-21-a-b-c, taken from /etc/machine-id
 * as Windows takes it from its installation). Strings are UTF-8 (CharSet.Auto/Ansi). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define SID_TYPE_DOMAIN 3

static int machine_sid(unsigned char *sid)
{
    char id[64] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f || !fgets(id, sizeof id, f) || strlen(id) < 24) { if (f) fclose(f); return 0; }
    fclose(f);
    memset(sid, 0, 24);
    sid[0] = 1;
    sid[1] = 4;
    sid[7] = 5;                                   /* NT authority */
    uint32_t sub[4] = { 21, 0, 0, 0 };
    for (int i = 0; i < 3; i++) sscanf(id + 8 * i, "%8x", &sub[i + 1]);
    memcpy(sid + 8, sub, sizeof sub);
    return 24;
}

int LookupAccountName(const char *system, const char *account, unsigned char *sid, uint32_t *cbSid,
                      char *domain, uint32_t *cchDomain, int *use)
{
    char host[256] = "";
    unsigned char machine[24];
    gethostname(host, sizeof host - 1);
    host[strcspn(host, ".")] = 0;
    int len = machine_sid(machine);
    if (!account || !len || strcasecmp(account, host)) { errno = ERROR_NONE_MAPPED; return 0; }
    uint32_t need = strlen(host) + 1;
    if (!sid || *cbSid < (uint32_t)len || !domain || *cchDomain < need) {
        *cbSid = len;
        *cchDomain = need;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(sid, machine, len);
    *cbSid = len;
    memcpy(domain, host, need);
    *cchDomain = need - 1;
    if (use) *use = SID_TYPE_DOMAIN;
    return 1;
}

int LookupAccountNameA(const char *system, const char *account, unsigned char *sid, uint32_t *cbSid,
                       char *domain, uint32_t *cchDomain, int *use)
{
    return LookupAccountName(system, account, sid, cbSid, domain, cchDomain, use);
}
