/* Stand-in for wintrust.dll: the integrity check of a file against the hash catalogue the build
   writes beside it, <file>.sha256 (sha256sum output). TRUST_E_NOSIGNATURE when there is none,
   TRUST_E_SUBJECT_NOT_TRUSTED when the file's SHA-256 differs. */
#include <stdio.h>
#include <strings.h>
#include <openssl/evp.h>
#include "wstr.h"

typedef struct { uint32_t Size; const WCHAR *FilePath; intptr_t File; void *KnownSubject; } WINTRUST_FILE_INFO;
typedef struct { uint32_t Size; void *PolicyCallbackData, *SIPClientData; uint32_t UIChoice, RevocationChecks, UnionChoice; WINTRUST_FILE_INFO *File; } WINTRUST_DATA;

/* The file's SHA-256 in hex, or "" when it cannot be read. */
static void Sha256(const char *Path, char Hex[65])
{
    unsigned char Buffer[65536], Md[32];
    unsigned Length = 0;
    FILE *F = fopen(Path, "rb");
    EVP_MD_CTX *Ctx = EVP_MD_CTX_new();
    Hex[0] = 0;
    if (!F || !EVP_DigestInit_ex(Ctx, EVP_sha256(), NULL)) Length = 1;
    for (size_t N; !Length && (N = fread(Buffer, 1, sizeof Buffer, F)) > 0;) EVP_DigestUpdate(Ctx, Buffer, N);
    if (!Length && !ferror(F) && EVP_DigestFinal_ex(Ctx, Md, &Length))
        for (int I = 0; I < 32; I++) sprintf(Hex + 2 * I, "%02x", Md[I]);
    EVP_MD_CTX_free(Ctx);
    if (F) fclose(F);
}

uint32_t WinVerifyTrust(intptr_t Window, const void *ActionID, WINTRUST_DATA *Data)
{
    if (Data->UnionChoice != 1 || !Data->File) return 0x800B0003;
    char *Path = w2u(Data->File->FilePath), Catalogue[4096], Expected[65] = "", Actual[65];
    snprintf(Catalogue, sizeof Catalogue, "%s.sha256", Path);
    FILE *F = fopen(Catalogue, "r");
    int Listed = F && fscanf(F, "%64s", Expected) == 1;
    if (F) fclose(F);
    Sha256(Path, Actual);
    free(Path);
    if (!Listed) return 0x800B0100;
    return Actual[0] && !strcasecmp(Actual, Expected) ? 0 : 0x800B0004;
}
