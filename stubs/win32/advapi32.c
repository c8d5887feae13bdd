/* Stand-in for advapi32.dll: the computer's account SID, S-1-5-21-A-B-C, with A, B and C read from
   the first 24 hex digits of /etc/machine-id, so it is fixed for this machine. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include "wstr.h"

/* Looks up only the computer's own name: SidTypeDomain (3), domain = the computer name. */
int LookupAccountName(const WCHAR *SystemName, const WCHAR *AccountName, uint8_t *Sid, uint32_t *SidSize, WCHAR *Domain, uint32_t *DomainSize, int *Use)
{
    char Host[256] = "", Id[64] = "", *Account = w2u(AccountName);
    FILE *F = fopen("/etc/machine-id", "r");
    gethostname(Host, sizeof Host - 1);
    int Ok = F && fscanf(F, "%63s", Id) == 1 && strlen(Id) >= 24 && Account && !strcasecmp(Account, Host);
    if (F) fclose(F);
    free(Account);
    if (!Ok) return 0;
    int Need = u2w(Host, NULL, 0) + 1;
    if (*SidSize < 24 || (int)*DomainSize < Need)
    {
        *SidSize = 24;
        *DomainSize = Need;
        return 0;
    }
    uint8_t S[24] = { 1, 4, 0, 0, 0, 0, 0, 5, 21 };
    for (int I = 0; I < 3; I++)
    {
        char Part[9];
        snprintf(Part, sizeof Part, "%.8s", Id + 8 * I);
        uint32_t V = strtoul(Part, NULL, 16);
        memcpy(S + 12 + 4 * I, &V, 4);
    }
    memcpy(Sid, S, 24);
    *SidSize = 24;
    *DomainSize = u2w(Host, Domain, Need);
    *Use = 3;
    return 1;
}

/* The string form, allocated for LocalFree. */
int ConvertSidToStringSid(const uint8_t *Sid, WCHAR **StringSid)
{
    char Text[256];
    uint64_t Authority = 0;
    for (int I = 2; I < 8; I++) Authority = Authority << 8 | Sid[I];
    int N = snprintf(Text, sizeof Text, "S-%u-%llu", Sid[0], (unsigned long long)Authority);
    for (int I = 0; I < Sid[1] && I < 15; I++)
    {
        uint32_t V;
        memcpy(&V, Sid + 8 + 4 * I, 4);
        N += snprintf(Text + N, sizeof Text - N, "-%u", V);
    }
    *StringSid = malloc((N + 1) * sizeof(WCHAR));
    u2w(Text, *StringSid, N + 1);
    return 1;
}
