/* Shared by the stand-ins: Windows types (a BOOL is an int) and UTF-16 (wide string) <-> UTF-8
   conversion. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t WCHAR;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;

/* UTF-8 copy of a wide string, malloc'd; NULL for NULL. */
static inline char *w2u(const WCHAR *W)
{
    if (!W) return NULL;
    size_t N = 0;
    while (W[N]) N++;
    char *S = malloc(N * 3 + 1), *P = S;
    for (size_t I = 0; I < N; I++)
    {
        uint32_t C = W[I];
        if (C >= 0xD800 && C < 0xDC00 && W[I + 1] >= 0xDC00 && W[I + 1] < 0xE000)
            C = 0x10000 + ((C - 0xD800) << 10) + (W[++I] - 0xDC00);
        if (C < 0x80) *P++ = C;
        else if (C < 0x800) { *P++ = 0xC0 | C >> 6; *P++ = 0x80 | (C & 63); }
        else if (C < 0x10000) { *P++ = 0xE0 | C >> 12; *P++ = 0x80 | (C >> 6 & 63); *P++ = 0x80 | (C & 63); }
        else { *P++ = 0xF0 | C >> 18; *P++ = 0x80 | (C >> 12 & 63); *P++ = 0x80 | (C >> 6 & 63); *P++ = 0x80 | (C & 63); }
    }
    *P = 0;
    return S;
}

/* Writes UTF-8 S as a wide string into Out (Cap units with the terminator; Out may be NULL to
   count); returns the units written, without the terminator. */
static inline int u2w(const char *S, WCHAR *Out, int Cap)
{
    const unsigned char *P = (const unsigned char *)(S ? S : "");
    int N = 0;
    while (*P)
    {
        uint32_t C = *P++;
        int More = C >= 0xF0 ? 3 : C >= 0xE0 ? 2 : C >= 0xC0 ? 1 : 0;
        C &= More == 3 ? 7 : More == 2 ? 15 : More == 1 ? 31 : 127;
        while (More-- && (*P & 0xC0) == 0x80) C = C << 6 | (*P++ & 63);
        int Units = C >= 0x10000 ? 2 : 1;
        if (Out && N + Units > Cap - 1) break;
        if (Out && Units == 2) { Out[N] = 0xD800 + ((C - 0x10000) >> 10); Out[N + 1] = 0xDC00 + ((C - 0x10000) & 0x3FF); }
        else if (Out) Out[N] = C;
        N += Units;
    }
    if (Out && Cap > 0) Out[N] = 0;
    return N;
}
