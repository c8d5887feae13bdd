/* Stand-in for kernel32.dll: the functions the program imports. Global atoms are properties of the
   X root window (so every process of the session shares them until it ends, as global atoms last
   until logoff) named by the atom's string and holding its use count; the atom number is
   0xC000 + the X atom, as RegisterWindowMessage numbers are (X atoms here stay below 0x4000).
   The private profile functions read and write real INI files (UTF-8). */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include "wstr.h"
#include "x11.h"

typedef int (*EXCEPTIONFILTER)(void *);

static uint16_t AtomNumber(Atom A)
{
    return 0xC000 | (A & 0x3FFF);
}

/* Adds Delta to the use count of the global atom and returns the new count. */
static long Count(Atom A, long Delta)
{
    Window Root = DefaultRootWindow(Dpy);
    XGrabServer(Dpy);
    long N = LongProp(Root, A) + Delta;
    if (N > 0) XChangeProperty(Dpy, Root, A, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&N, 1);
    else XDeleteProperty(Dpy, Root, A);
    XUngrabServer(Dpy);
    return N;
}

uint16_t GlobalAddAtom(const WCHAR *String)
{
    if (!XEnter()) return 0;
    char *S = w2u(String);
    Atom A = XA(S);
    free(S);
    Count(A, 1);
    return XLeave() ? AtomNumber(A) : 0;
}

uint16_t GlobalFindAtom(const WCHAR *String)
{
    if (!XEnter()) return 0;
    char *S = w2u(String);
    Atom A = XInternAtom(Dpy, S, True);
    free(S);
    long N = A ? LongProp(DefaultRootWindow(Dpy), A) : 0;
    return XLeave() && N > 0 ? AtomNumber(A) : 0;
}

/* Returns 0 when the atom was there, else the atom. */
uint16_t GlobalDeleteAtom(uint16_t Number)
{
    if (Number < 0xC000 || !XEnter()) return Number;
    Atom A = Number & 0x3FFF;
    int Found = LongProp(DefaultRootWindow(Dpy), A) > 0;
    if (Found) Count(A, -1);
    return XLeave() && Found ? 0 : Number;
}

uint64_t GetTickCount64(void)
{
    struct timespec T;
    clock_gettime(CLOCK_BOOTTIME, &T);
    return (uint64_t)T.tv_sec * 1000 + T.tv_nsec / 1000000;
}

intptr_t GetCurrentProcess(void)
{
    return -1;
}

/* The system manages the working set here. */
int SetProcessWorkingSetSize(intptr_t Process, intptr_t Minimum, intptr_t Maximum)
{
    return 1;
}

/* Kept only: Mono handles native faults itself. */
EXCEPTIONFILTER SetUnhandledExceptionFilter(EXCEPTIONFILTER Filter)
{
    static EXCEPTIONFILTER Current;
    EXCEPTIONFILTER Old = Current;
    Current = Filter;
    return Old;
}

/* There are no system error boxes to suppress; the mode is kept. */
uint32_t SetErrorMode(uint32_t Mode)
{
    static uint32_t Current;
    uint32_t Old = Current;
    Current = Mode;
    return Old;
}

/* No Windows modules (PE files with resources) exist on this system. */
intptr_t LoadLibraryEx(const WCHAR *FileName, intptr_t File, uint32_t Flags)
{
    return 0;
}

int FreeLibrary(intptr_t Module)
{
    return 0;
}

intptr_t LocalFree(void *Memory)
{
    free(Memory);
    return 0;
}

/* The whole file, NUL-terminated and without a UTF-8 byte order mark; NULL when unreadable. */
static char *ReadAll(const char *Path)
{
    FILE *F = Path ? fopen(Path, "rb") : NULL;
    if (!F) return NULL;
    fseek(F, 0, SEEK_END);
    long N = ftell(F);
    char *Text = malloc(N + 1);
    fseek(F, 0, SEEK_SET);
    N = fread(Text, 1, N, F);
    fclose(F);
    Text[N] = 0;
    if (!strncmp(Text, "\xEF\xBB\xBF", 3)) memmove(Text, Text + 3, N - 2);
    return Text;
}

/* Splits the line at P (up to Length bytes) into a trimmed key and value; returns 0 for a
   section header, 1 for a key line, -1 otherwise. */
static int ParseLine(const char *P, int Length, char *Name, char *Value)
{
    while (Length && (P[Length - 1] == '\r' || P[Length - 1] == ' ' || P[Length - 1] == '\t')) Length--;
    while (Length && (*P == ' ' || *P == '\t')) P++, Length--;
    const char *Eq = memchr(P, '=', Length);
    if (Length && *P == '[' && P[Length - 1] == ']')
    {
        snprintf(Name, 1024, "%.*s", Length - 2, P + 1);
        return 0;
    }
    if (!Length || *P == ';' || !Eq) return -1;
    int K = Eq - P, V = Length - K - 1;
    while (K && (P[K - 1] == ' ' || P[K - 1] == '\t')) K--;
    for (Eq++; V && (*Eq == ' ' || *Eq == '\t'); Eq++) V--;
    if (V >= 2 && (*Eq == '"' || *Eq == '\'') && Eq[V - 1] == *Eq) Eq++, V -= 2;
    snprintf(Name, 1024, "%.*s", K, P);
    snprintf(Value, 4096, "%.*s", V, Eq);
    return 1;
}

/* The value of Key in Section (malloc'd), NULL when missing; both are matched without case. */
static char *Lookup(const char *File, const char *Section, const char *Key)
{
    char *Text = ReadAll(File), *Found = NULL, Name[1024], Value[4096];
    int InSection = 0;
    for (char *P = Text; P && *P && !Found;)
    {
        char *End = strchr(P, '\n');
        int Length = End ? End - P : (int)strlen(P);
        int Kind = ParseLine(P, Length, Name, Value);
        if (Kind == 0) InSection = !strcasecmp(Name, Section);
        else if (Kind == 1 && InSection && !strcasecmp(Name, Key)) Found = strdup(Value);
        P += Length + (End != NULL);
    }
    free(Text);
    return Found;
}

/* Callers always name the section and the key. */
uint32_t GetPrivateProfileString(const WCHAR *AppName, const WCHAR *KeyName, const WCHAR *Default, WCHAR *Returned, uint32_t Size, const WCHAR *FileName)
{
    char *App = w2u(AppName), *Key = w2u(KeyName), *File = w2u(FileName);
    char *Value = App && Key ? Lookup(File, App, Key) : NULL;
    if (!Value)
    {
        Value = Default ? w2u(Default) : strdup("");
        for (int N = strlen(Value); N && Value[N - 1] == ' '; N--) Value[N - 1] = 0;
    }
    int N = u2w(Value, Returned, Size);
    free(App);
    free(Key);
    free(File);
    free(Value);
    return N;
}

int GetPrivateProfileInt(const WCHAR *AppName, const WCHAR *KeyName, int Default, const WCHAR *FileName)
{
    char *App = w2u(AppName), *Key = w2u(KeyName), *File = w2u(FileName);
    char *Value = App && Key ? Lookup(File, App, Key) : NULL;
    int N = Value ? (int)strtol(Value, NULL, 10) : Default;
    free(App);
    free(Key);
    free(File);
    free(Value);
    return N;
}

/* Sets Key in Section, adding either when missing (callers always give a section, key and value). */
int WritePrivateProfileString(const WCHAR *AppName, const WCHAR *KeyName, const WCHAR *String, const WCHAR *FileName)
{
    char *App = w2u(AppName), *Key = w2u(KeyName), *Value = w2u(String), *File = w2u(FileName);
    if (!App || !Key || !Value || !File)
    {
        free(App), free(Key), free(Value), free(File);
        return 0;
    }
    char *Text = ReadAll(File), *Out = NULL, Name[1024], Old[4096];
    size_t OutSize;
    FILE *M = open_memstream(&Out, &OutSize);
    int InSection = 0, Done = 0;
    for (char *P = Text; P && *P;)
    {
        char *End = strchr(P, '\n');
        int Length = End ? End - P : (int)strlen(P);
        int Kind = ParseLine(P, Length, Name, Old);
        if (Kind == 0 && InSection && !Done) Done = fprintf(M, "%s=%s\n", Key, Value);
        if (Kind == 0) InSection = !strcasecmp(Name, App);
        if (Kind == 1 && InSection && !Done && !strcasecmp(Name, Key)) Done = fprintf(M, "%s=%s\n", Key, Value);
        else fprintf(M, "%.*s\n", Length, P);
        P += Length + (End != NULL);
    }
    if (!Done && InSection) fprintf(M, "%s=%s\n", Key, Value);
    else if (!Done) fprintf(M, "[%s]\n%s=%s\n", App, Key, Value);
    fclose(M);
    FILE *F = fopen(File, "wb");
    int Ok = F && fwrite(Out, 1, OutSize, F) == OutSize;
    if (F) fclose(F);
    free(App), free(Key), free(Value), free(File), free(Text), free(Out);
    return Ok;
}
