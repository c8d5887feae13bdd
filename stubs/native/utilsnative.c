/* Stand-in for TaskbarDockUtilsNative32/64.dll, the product's shell helpers. Shortcuts (.lnk, the
   MS-SHLLINK format) give their target, arguments, working folder, icon location, app id and ID
   list, and take an app id into their property store; .url files give their URL. Icons come from
   .ico files (BMP or PNG images) and .png files as 32-bit premultiplied DIBs made by the gdi32
   stand-in. Files are checked and started (programs directly, .exe assemblies with mono, anything
   else with xdg-open). The Windows shell's data objects and context menus do not exist here.
   String outputs fill the buffers the program gives: 4000 characters, 260 for
   GetWindowProcessPath. */
#define _GNU_SOURCE
#include <png.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include "wstr.h"

typedef struct { uint32_t Size; int32_t Width, Height; uint16_t Planes, BitCount; uint32_t Compression, SizeImage; int32_t XPels, YPels; uint32_t ClrUsed, ClrImportant; } BITMAPINFOHEADER;
typedef struct { char *Target, *Arguments, *WorkingDir, *Icon, *ModelID; int IconIndex; uint8_t *IdList; int IdListSize; long ExtraData; } LINK;

intptr_t CreateDIBSection(intptr_t Dc, const BITMAPINFOHEADER *Info, uint32_t Usage, void **Bits, intptr_t Section, uint32_t Offset);
int DeleteObject(intptr_t Object);
uint32_t GetWindowThreadProcessId(intptr_t Window, int *ProcessId);
int SHGetPathFromIDList(const uint8_t *Pidl, char *Path);

static int ImageSize = 32;
/* The format ID of System.AppUserModel.ID ({9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3}), property 5. */
static const uint8_t AppUserModel[16] = { 0x55, 0x28, 0x4C, 0x9F, 0x79, 0x9F, 0x39, 0x4B, 0xA8, 0xD0, 0xE1, 0xD4, 0x2D, 0xE1, 0xD5, 0xF3 };

static uint32_t U32(const uint8_t *P)
{
    return P[0] | P[1] << 8 | P[2] << 16 | (uint32_t)P[3] << 24;
}

static int U16(const uint8_t *P)
{
    return P[0] | P[1] << 8;
}

static void Set32(uint8_t *P, uint32_t V)
{
    P[0] = V, P[1] = V >> 8, P[2] = V >> 16, P[3] = V >> 24;
}

/* The whole file with two zero bytes after it (malloc'd), or NULL. */
static uint8_t *ReadAll(const char *Path, long *Size)
{
    FILE *F = Path ? fopen(Path, "rb") : NULL;
    if (!F) return NULL;
    fseek(F, 0, SEEK_END);
    *Size = ftell(F);
    uint8_t *Data = calloc(*Size + 2, 1);
    fseek(F, 0, SEEK_SET);
    *Size = fread(Data, 1, *Size, F);
    fclose(F);
    return Data;
}

/* The item's path: Path, else the file-system path of the ID list (malloc'd UTF-8). */
static char *PathOf(const WCHAR *Path, const uint8_t *Pidl)
{
    char *P = w2u(Path), Buffer[260];
    if ((!P || !*P) && Pidl && SHGetPathFromIDList(Pidl, Buffer))
    {
        free(P);
        P = strdup(Buffer);
    }
    return P ? P : strdup("");
}

static int EndsWith(const char *S, const char *Suffix)
{
    size_t N = strlen(S), K = strlen(Suffix);
    return N >= K && !strcasecmp(S + N - K, Suffix);
}

int Pidl_GetSize(const uint8_t *Pidl)
{
    int N = 0;
    while (Pidl && (Pidl[N] | Pidl[N + 1])) N += U16(Pidl + N);
    return Pidl ? N + 2 : 0;
}

void Pidl_Free(void *Pidl)
{
    free(Pidl);
}

uint8_t *Pidl_Concatenate(const uint8_t *PidlParent, const uint8_t *PidlChild)
{
    int A = PidlParent ? Pidl_GetSize(PidlParent) - 2 : 0, B = PidlChild ? Pidl_GetSize(PidlChild) : 2;
    uint8_t *P = calloc(A + B, 1);
    if (A) memcpy(P, PidlParent, A);
    if (PidlChild) memcpy(P + A, PidlChild, B);
    return P;
}

/* The System.AppUserModel.ID of a serialized property store, or NULL. */
static char *ModelID(const uint8_t *P, const uint8_t *End)
{
    while (P + 24 <= End && U32(P) >= 24 && P + U32(P) <= End)
    {
        const uint8_t *Next = P + U32(P);
        int Ours = !memcmp(P + 8, AppUserModel, 16);
        for (P += 24; Ours && P + 17 <= Next && U32(P) >= 17; P += U32(P))
            if (U32(P + 4) == 5 && U16(P + 9) == 0x1F) return w2u((const WCHAR *)(P + 17));
        P = Next;
    }
    return NULL;
}

/* Count characters at P, UTF-16 when Unicode (malloc'd UTF-8). */
static char *String(const uint8_t *P, int Count, int Unicode)
{
    if (!Unicode) return strndup((const char *)P, Count);
    WCHAR *W = calloc(Count + 1, 2);
    memcpy(W, P, Count * 2);
    char *S = w2u(W);
    free(W);
    return S;
}

static void FreeLink(LINK *L)
{
    free(L->Target), free(L->Arguments), free(L->WorkingDir), free(L->Icon), free(L->ModelID), free(L->IdList);
}

/* Parses a shell link; its strings are never NULL when it succeeds. */
static int ReadLink(const char *Path, LINK *L)
{
    static const uint8_t Clsid[16] = { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    long Size = 0;
    uint8_t *F = ReadAll(Path, &Size), *End = F + Size, *P;
    char *Strings[5] = { 0 };
    memset(L, 0, sizeof *L);
    if (!F || Size < 0x4C || U32(F) != 0x4C || memcmp(F + 4, Clsid, 16))
    {
        free(F);
        return 0;
    }
    uint32_t Flags = U32(F + 0x14);
    L->IconIndex = (int32_t)U32(F + 0x38);
    P = F + 0x4C;
    if ((Flags & 1) && P + 2 <= End && P + 2 + U16(P) <= End)
    {
        L->IdListSize = U16(P);
        L->IdList = memcpy(malloc(L->IdListSize), P + 2, L->IdListSize);
        P += 2 + L->IdListSize;
    }
    if ((Flags & 2) && P + 28 <= End && P + U32(P) <= End)
    {
        uint32_t InfoSize = U32(P), Unicode = U32(P + 4) >= 0x24 && InfoSize >= 0x24;
        char *Base = NULL, *Suffix = NULL;
        if ((U32(P + 8) & 1) && U32(P + (Unicode ? 28 : 16)) < InfoSize)
            Base = Unicode ? w2u((const WCHAR *)(P + U32(P + 28))) : strdup((const char *)P + U32(P + 16));
        if (U32(P + (Unicode ? 32 : 24)) < InfoSize)
            Suffix = Unicode ? w2u((const WCHAR *)(P + U32(P + 32))) : strdup((const char *)P + U32(P + 24));
        asprintf(&L->Target, "%s%s", Base ? Base : "", Suffix ? Suffix : "");
        free(Base);
        free(Suffix);
        P += InfoSize;
    }
    int Wide = Flags & 0x80 ? 2 : 1;
    for (int I = 0; I < 5; I++)
        if ((Flags & (4 << I)) && P + 2 <= End && P + 2 + U16(P) * Wide <= End)
        {
            Strings[I] = String(P + 2, U16(P), Wide == 2);
            P += 2 + U16(P) * Wide;
        }
    L->ExtraData = P - F;
    for (; P + 8 <= End && U32(P) >= 8 && P + U32(P) <= End; P += U32(P))
    {
        if (U32(P + 4) == 0xA0000001 && U32(P) >= 788 && (!L->Target || !*L->Target))
        {
            free(L->Target);
            L->Target = w2u((const WCHAR *)(P + 268));
        }
        if (U32(P + 4) == 0xA0000009 && !L->ModelID) L->ModelID = ModelID(P + 8, P + U32(P));
    }
    if ((!L->Target || !*L->Target) && Strings[1])
    {
        free(L->Target);
        const char *Slash = strrchr(Path, '/');
        asprintf(&L->Target, "%.*s%s", Slash ? (int)(Slash - Path + 1) : 0, Path, Strings[1]);
    }
    char Buffer[260];
    if ((!L->Target || !*L->Target) && L->IdList && SHGetPathFromIDList(L->IdList, Buffer))
    {
        free(L->Target);
        L->Target = strdup(Buffer);
    }
    L->WorkingDir = Strings[2] ? Strings[2] : strdup("");
    L->Arguments = Strings[3] ? Strings[3] : strdup("");
    L->Icon = Strings[4] ? Strings[4] : strdup("");
    if (!L->Target) L->Target = strdup("");
    if (!L->ModelID) L->ModelID = strdup("");
    free(Strings[0]);
    free(Strings[1]);
    free(F);
    return 1;
}

int Shell_GetLnkPath(const WCHAR *Path, WCHAR *PathOut, WCHAR *ArgumentsOut, WCHAR *WorkingPathOut, WCHAR *ModelIDOut, uint8_t **PidlOut, int *PidlSizeOut)
{
    char *P = w2u(Path);
    LINK L;
    int Ok = ReadLink(P, &L);
    free(P);
    u2w(Ok ? L.Target : "", PathOut, 4000);
    u2w(Ok ? L.Arguments : "", ArgumentsOut, 4000);
    u2w(Ok ? L.WorkingDir : "", WorkingPathOut, 4000);
    u2w(Ok ? L.ModelID : "", ModelIDOut, 4000);
    if (!Ok) return 0;
    *PidlOut = L.IdList;
    *PidlSizeOut = L.IdList ? L.IdListSize : 0;
    L.IdList = NULL;
    FreeLink(&L);
    return 1;
}

int Shell_GetLnkIcon(const WCHAR *Path, WCHAR *IconPathOut, int *IconIndexOut)
{
    char *P = w2u(Path);
    LINK L;
    int Ok = ReadLink(P, &L);
    free(P);
    u2w(Ok ? L.Icon : "", IconPathOut, 4000);
    if (Ok) *IconIndexOut = L.IconIndex;
    if (Ok) FreeLink(&L);
    return Ok;
}

/* The URL= line of the [InternetShortcut] section; no app id is kept in .url files here. */
int Shell_GetUrlPath(const WCHAR *Path, WCHAR *UrlOut, WCHAR *ModelIDOut)
{
    char *P = w2u(Path), Line[4096], Url[4096] = "";
    FILE *F = fopen(P, "r");
    int InSection = 0;
    while (F && !Url[0] && fgets(Line, sizeof Line, F))
    {
        Line[strcspn(Line, "\r\n")] = 0;
        if (Line[0] == '[') InSection = !strcasecmp(Line, "[InternetShortcut]");
        else if (InSection && !strncasecmp(Line, "URL=", 4)) snprintf(Url, sizeof Url, "%s", Line + 4);
    }
    if (F) fclose(F);
    free(P);
    u2w(Url, UrlOut, 4000);
    u2w("", ModelIDOut, 4000);
    return Url[0] != 0;
}

/* Rewrites the link with a property store data block (0xA0000009) that holds only ModelID as
   System.AppUserModel.ID (VT_LPWSTR), in place of the one it had, last before the terminal block. */
int Shell_SetLinkModelID(const WCHAR *LinkPath, const WCHAR *ModelID)
{
    char *Path = w2u(LinkPath);
    LINK L;
    long Size = 0;
    uint8_t *F = ReadLink(Path, &L) ? ReadAll(Path, &Size) : NULL, *End = F + Size, *P;
    FILE *Out = F ? fopen(Path, "wb") : NULL;
    free(Path);
    if (!Out)
    {
        if (F) FreeLink(&L);
        free(F);
        return 0;
    }
    fwrite(F, 1, L.ExtraData, Out);
    for (P = F + L.ExtraData; P + 8 <= End && U32(P) >= 8 && P + U32(P) <= End; P += U32(P))
        if (U32(P + 4) != 0xA0000009) fwrite(P, 1, U32(P), Out);
    int N = 1;
    while (ModelID[N - 1]) N++;
    /* Block: size, signature; storage: size, version "1SPS", format ID; value: size, ID, a reserved
       byte, type, padding, length in characters with the terminator, the string; then the value
       list's, the storages' and the link's terminal zeros. */
    uint32_t Value = (17 + 2 * N + 3) & ~3, Storage = 24 + Value + 4, Block = 8 + Storage + 4;
    uint8_t *B = calloc(Block + 4, 1);
    Set32(B, Block), Set32(B + 4, 0xA0000009), Set32(B + 8, Storage), Set32(B + 12, 0x53505331);
    memcpy(B + 16, AppUserModel, 16);
    Set32(B + 32, Value), Set32(B + 36, 5), Set32(B + 41, 0x1F), Set32(B + 45, N);
    memcpy(B + 49, ModelID, 2 * N);
    int Ok = fwrite(B, 1, Block + 4, Out) == Block + 4;
    Ok = !fclose(Out) && Ok;
    free(B);
    FreeLink(&L);
    free(F);
    return Ok;
}

/* The display name: the file name without its extension. */
int Shell_GetTitle(const WCHAR *Path, const uint8_t *Pidl, WCHAR *Result)
{
    char *P = PathOf(Path, Pidl), *Name = P;
    for (char *S = P; *S; S++)
        if ((*S == '/' || *S == '\\') && S[1]) Name = S + 1;
    char *Dot = strrchr(Name, '.');
    if (Dot && Dot > Name) *Dot = 0;
    int N = u2w(Name, Result, 4000);
    free(P);
    return N > 0;
}

int Shell_CheckExists(const WCHAR *Path, const uint8_t *Pidl)
{
    char *P = PathOf(Path, Pidl);
    int Exists = *P && (strstr(P, "://") || !access(P, F_OK));
    free(P);
    return Exists;
}

/* Starts the item through sh in its working folder; the arguments are a command line. */
int Shell_Execute(const WCHAR *Path, const WCHAR *Arguments, const WCHAR *WorkingPath, const uint8_t *Pidl)
{
    char *P = PathOf(Path, Pidl), *A = w2u(Arguments), *W = w2u(WorkingPath), *Command;
    struct stat St;
    int Program = !strstr(P, "://") && !stat(P, &St) && S_ISREG(St.st_mode);
    if (Program && EndsWith(P, ".exe")) asprintf(&Command, "exec mono \"$0\" %s", A ? A : "");
    else if (Program && !access(P, X_OK)) asprintf(&Command, "exec \"$0\" %s", A ? A : "");
    else asprintf(&Command, "exec xdg-open \"$0\"");
    pid_t Child = *P ? fork() : -1;
    if (Child == 0)
    {
        if (fork() == 0)
        {
            if (W && *W && chdir(W)) _exit(127);
            setsid();
            execl("/bin/sh", "sh", "-c", Command, P, (char *)NULL);
        }
        _exit(0);
    }
    if (Child > 0) waitpid(Child, NULL, 0);
    free(P), free(A), free(W), free(Command);
    return Child > 0;
}

/* A bare name is looked up on PATH; a path is made absolute when it exists. */
int AdvancedResolveFile(const WCHAR *PathIn, WCHAR *PathOut)
{
    char *P = w2u(PathIn), Found[4096] = "", Try[4096];
    char *Dirs = strdup(getenv("PATH") ? getenv("PATH") : ""), *Save = NULL;
    if (P && strchr(P, '/') && !access(P, F_OK) && !realpath(P, Found)) Found[0] = 0;
    for (char *D = strtok_r(Dirs, ":", &Save); P && *P && !strchr(P, '/') && D && !Found[0]; D = strtok_r(NULL, ":", &Save))
        if (snprintf(Try, sizeof Try, "%s/%s", D, P) < (int)sizeof Try && !access(Try, X_OK)) strcpy(Found, Try);
    u2w(Found, PathOut, 4000);
    free(P);
    free(Dirs);
    return Found[0] != 0;
}

/* The file of the window's process; for a Mono process the .exe assembly it runs. */
void GetWindowProcessPath(intptr_t Window, WCHAR *Output)
{
    int Pid = 0;
    char Link[64], Exe[4096] = "", Args[8192], Full[8192];
    GetWindowThreadProcessId(Window, &Pid);
    snprintf(Link, sizeof Link, "/proc/%d/exe", Pid);
    ssize_t N = Pid ? readlink(Link, Exe, sizeof Exe - 1) : -1;
    Exe[N > 0 ? N : 0] = 0;
    const char *Base = strrchr(Exe, '/');
    snprintf(Link, sizeof Link, "/proc/%d/cmdline", Pid);
    FILE *F = Base && !strncmp(Base + 1, "mono", 4) ? fopen(Link, "rb") : NULL;
    N = F ? fread(Args, 1, sizeof Args - 1, F) : 0;
    Args[N > 0 ? N : 0] = 0;
    for (char *A = Args; F && A < Args + N; A += strlen(A) + 1)
        if (A != Args && EndsWith(A, ".exe"))
        {
            snprintf(Full, sizeof Full, "/proc/%d/cwd/%s", Pid, A);
            if (!realpath(A[0] == '/' ? A : Full, Exe)) snprintf(Exe, sizeof Exe, "%s", A);
            break;
        }
    if (F) fclose(F);
    u2w(Exe, Output, 260);
}

/* There is no shell data object for a file here. */
void *GetDataObject(const WCHAR *Path)
{
    return NULL;
}

/* There is no shell context menu here. */
void DoShellContextMenu(const WCHAR *Filename, intptr_t Parent, POINT Offset, uint32_t Params)
{
}

int ShellGraphics_SetImageSizeMode(int FindLargeImages)
{
    return 1;
}

int ShellGraphics_SetImageSize(int Size)
{
    if (Size > 0) ImageSize = Size;
    return 1;
}

static uint32_t *LoadPng(const void *Data, size_t Size, int *W, int *H)
{
    png_image I = { .version = PNG_IMAGE_VERSION };
    if (!png_image_begin_read_from_memory(&I, Data, Size)) return NULL;
    I.format = PNG_FORMAT_BGRA;
    uint32_t *Pixels = malloc(PNG_IMAGE_SIZE(I));
    if (!png_image_finish_read(&I, NULL, Pixels, 0, NULL))
    {
        free(Pixels);
        return NULL;
    }
    *W = I.width;
    *H = I.height;
    return Pixels;
}

/* An icon's BMP image: 1, 4, 8, 24 or 32 bits, the AND mask giving transparency without alpha. */
static uint32_t *LoadBmp(const uint8_t *P, const uint8_t *End, int *W, int *H)
{
    if (P + 40 > End) return NULL;
    int Width = U32(P + 4), Height = (int32_t)U32(P + 8) / 2, Bpp = U16(P + 14);
    int Colors = Bpp <= 8 ? (U32(P + 32) ? (int)U32(P + 32) : 1 << Bpp) : 0;
    int XorStride = (Width * Bpp + 31) / 32 * 4, AndStride = (Width + 31) / 32 * 4;
    const uint8_t *Palette = P + U32(P), *Xor = Palette + 4 * Colors, *And = Xor + (size_t)XorStride * Height;
    if (Width <= 0 || Height <= 0 || (Bpp != 32 && Bpp != 24 && Bpp != 8 && Bpp != 4 && Bpp != 1) || And + (size_t)AndStride * Height > End) return NULL;
    uint32_t *Pixels = malloc((size_t)Width * Height * 4), AnyAlpha = 0;
    for (int Y = 0; Y < Height; Y++)
        for (int X = 0; X < Width; X++)
        {
            const uint8_t *Row = Xor + (size_t)(Height - 1 - Y) * XorStride;
            uint32_t C;
            if (Bpp == 32) C = U32(Row + X * 4);
            else if (Bpp == 24) C = Row[X * 3] | Row[X * 3 + 1] << 8 | Row[X * 3 + 2] << 16;
            else
            {
                int Index = Row[X * Bpp / 8] >> (8 - Bpp - X * Bpp % 8) & ((1 << Bpp) - 1);
                C = Index < Colors ? U32(Palette + 4 * Index) & 0xFFFFFF : 0;
            }
            AnyAlpha |= C >> 24;
            Pixels[Y * Width + X] = C;
        }
    for (int Y = 0; Y < Height && !AnyAlpha; Y++)
        for (int X = 0; X < Width; X++)
            if (!(And[(size_t)(Height - 1 - Y) * AndStride + X / 8] >> (7 - X % 8) & 1)) Pixels[Y * Width + X] |= 0xFF000000;
    *W = Width;
    *H = Height;
    return Pixels;
}

/* The pixels (BGRA, straight alpha) of a .png file, or of the image of an .ico file that best fits
   the size: the smallest at least that wide, else the largest, the deeper on a tie. */
static uint32_t *LoadImage(const char *Path, int *W, int *H)
{
    long Size = 0;
    uint8_t *F = ReadAll(Path, &Size), *End = F + Size;
    uint32_t *Pixels = NULL;
    if (F && EndsWith(Path, ".png")) Pixels = LoadPng(F, Size, W, H);
    else if (F && EndsWith(Path, ".ico") && Size >= 6 && U16(F + 2) == 1)
    {
        const uint8_t *Best = NULL;
        for (int I = 0; I < U16(F + 4) && F + 6 + 16 * (I + 1) <= End; I++)
        {
            const uint8_t *E = F + 6 + 16 * I;
            int Width = E[0] ? E[0] : 256, BestWidth = Best ? (Best[0] ? Best[0] : 256) : 0;
            int Better = !Best || (BestWidth < ImageSize ? Width > BestWidth : Width >= ImageSize && Width < BestWidth) || (Width == BestWidth && U16(E + 6) > U16(Best + 6));
            if (Better && U32(E + 12) + U32(E + 8) <= (uint32_t)Size) Best = E;
        }
        const uint8_t *Image = Best ? F + U32(Best + 12) : NULL;
        if (Image && !memcmp(Image, "\x89PNG", 4)) Pixels = LoadPng(Image, U32(Best + 8), W, H);
        else if (Image) Pixels = LoadBmp(Image, Image + U32(Best + 8), W, H);
    }
    free(F);
    return Pixels;
}

/* Scales the pixels to the image size (area average) into a new bottom-up premultiplied DIB;
   BitsOut gets its top image row, the last in memory, as the program reads rows backwards. */
static int ToDib(uint32_t *Pixels, int W, int H, intptr_t *BitmapHandle, void **BitsOut, int *Width, int *Height)
{
    int S = ImageSize;
    BITMAPINFOHEADER Info = { 40, S, S, 1, 32, 0, 0, 0, 0, 0, 0 };
    uint32_t *Bits = NULL;
    intptr_t Dib = Pixels ? CreateDIBSection(0, &Info, 0, (void **)&Bits, 0, 0) : 0;
    for (int Y = 0; Dib && Y < S; Y++)
        for (int X = 0; X < S; X++)
        {
            int X0 = X * W / S, X1 = (X + 1) * W / S, Y0 = Y * H / S, Y1 = (Y + 1) * H / S;
            uint64_t Sum[4] = { 0 }, N = 0;
            for (int Sy = Y0; Sy < (Y1 > Y0 ? Y1 : Y0 + 1); Sy++)
                for (int Sx = X0; Sx < (X1 > X0 ? X1 : X0 + 1); Sx++, N++)
                {
                    uint32_t P = Pixels[Sy * W + Sx], A = P >> 24;
                    Sum[0] += (P & 255) * A, Sum[1] += (P >> 8 & 255) * A, Sum[2] += (P >> 16 & 255) * A, Sum[3] += A;
                }
            Bits[(size_t)(S - 1 - Y) * S + X] = (uint32_t)(Sum[3] / N) << 24 | (uint32_t)(Sum[2] / N / 255) << 16 | (uint32_t)(Sum[1] / N / 255) << 8 | (uint32_t)(Sum[0] / N / 255);
        }
    free(Pixels);
    if (!Dib) return 0;
    *BitmapHandle = Dib;
    *BitsOut = Bits + (size_t)(S - 1) * S;
    *Width = *Height = S;
    return 1;
}

/* An .ico file holds one icon, so Index is not used. */
int ShellGraphics_LoadIconFromFile(const WCHAR *Path, int Index, intptr_t *BitmapHandle, void **BitsOut, int *Width, int *Height)
{
    char *P = w2u(Path);
    int W = 0, H = 0;
    uint32_t *Pixels = LoadImage(P, &W, &H);
    free(P);
    return ToDib(Pixels, W, H, BitmapHandle, BitsOut, Width, Height);
}

/* The icon of an icon or image file itself, or of a shortcut: its icon location, else its target's. */
int ShellGraphics_LoadIconOfFile(const WCHAR *Path, const uint8_t *Pidl, intptr_t *BitmapHandle, void **BitsOut, int *Width, int *Height)
{
    char *P = PathOf(Path, Pidl);
    int W = 0, H = 0;
    LINK L;
    if (EndsWith(P, ".lnk") && ReadLink(P, &L))
    {
        free(P);
        P = strdup(*L.Icon ? L.Icon : L.Target);
        FreeLink(&L);
    }
    uint32_t *Pixels = LoadImage(P, &W, &H);
    free(P);
    return ToDib(Pixels, W, H, BitmapHandle, BitsOut, Width, Height);
}

intptr_t FreeDIB(intptr_t *Bitmap)
{
    DeleteObject(*Bitmap);
    *Bitmap = 0;
    return 0;
}
