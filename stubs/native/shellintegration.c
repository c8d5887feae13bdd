/* Stand-in for TaskbarDockShellIntegration32/64.dll, the product's part inside Explorer. Here it
   reads what the stand-in taskbar (stubs/explorer) publishes in the TaskbarDock::State property of
   its Shell_TrayWnd window (format: see explorer.c), and hands pin and unpin requests to it through
   the TaskbarDock::PinRequests property of its TaskbarDockServer window. */
#define _GNU_SOURCE
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "wstr.h"
#include "x11.h"

typedef struct { RECT Bounds; WCHAR Title[512]; int IsChild, IsRunning; } TASKBARITEM;
typedef int (*EXCEPTIONFILTER)(void *);

intptr_t FindWindow(const WCHAR *ClassName, const WCHAR *WindowName);

static pthread_mutex_t Mutex = PTHREAD_MUTEX_INITIALIZER;
static char *Snapshot;

/* The published state (malloc'd; "" without a taskbar). */
static char *State(void)
{
    Window Tray = FindWindow((const WCHAR *)u"Shell_TrayWnd", NULL);
    char *Text = NULL;
    if (Tray && XEnter())
    {
        Atom Type;
        int Format;
        unsigned long N, After;
        unsigned char *D = NULL;
        if (XGetWindowProperty(Dpy, Tray, XA("TaskbarDock::State"), 0, 1 << 20, False, XA("UTF8_STRING"), &Type, &Format, &N, &After, &D) == Success && D)
            Text = strdup((char *)D);
        if (D) XFree(D);
        XLeave();
    }
    return Text ? Text : strdup("");
}

/* The rest of the Index-th line starting with Key and a space or tab, from that separator; NULL
   when there is none. */
static const char *Line(const char *Text, const char *Key, int Index)
{
    size_t K = strlen(Key);
    for (const char *P = Text; P && *P; P = strchr(P, '\n') ? strchr(P, '\n') + 1 : NULL)
        if (!strncmp(P, Key, K) && (P[K] == ' ' || P[K] == '\t') && Index-- == 0) return P + K;
    return NULL;
}

/* Copies the title after the tab of a line into a wide buffer of Cap units. */
static int Title(const char *L, WCHAR *Out, int Cap)
{
    const char *Tab = L ? strchr(L, '\t') : NULL;
    char Buffer[2048] = "";
    if (Tab) sscanf(Tab + 1, "%2047[^\n]", Buffer);
    return u2w(Buffer, Out, Cap);
}

static void Scan(const char *Key, const char *Format, ...) __attribute__((format(scanf, 2, 3)));

static void Scan(const char *Key, const char *Format, ...)
{
    char *Text = State();
    const char *L = Line(Text, Key, 0);
    va_list Args;
    va_start(Args, Format);
    if (L) vsscanf(L, Format, Args);
    va_end(Args);
    free(Text);
}

void StartGetTaskbarContents(int *Count, intptr_t *LockHandle)
{
    pthread_mutex_lock(&Mutex);
    free(Snapshot);
    Snapshot = State();
    for (*Count = 0; Line(Snapshot, "item", *Count); ++*Count);
    *LockHandle = (intptr_t)Snapshot;
    pthread_mutex_unlock(&Mutex);
}

int GetTaskbarContents(int Index, TASKBARITEM *Item)
{
    pthread_mutex_lock(&Mutex);
    const char *L = Snapshot ? Line(Snapshot, "item", Index) : NULL;
    memset(Item, 0, sizeof *Item);
    if (L)
    {
        RECT *B = &Item->Bounds;
        sscanf(L, "%d %d %d %d %d %d", &B->left, &B->top, &B->right, &B->bottom, &Item->IsChild, &Item->IsRunning);
        Title(L, Item->Title, 512);
    }
    pthread_mutex_unlock(&Mutex);
    return L != NULL;
}

void EndGetTaskbarContents(intptr_t *LockHandle)
{
    pthread_mutex_lock(&Mutex);
    if (*LockHandle == (intptr_t)Snapshot)
    {
        free(Snapshot);
        Snapshot = NULL;
    }
    *LockHandle = 0;
    pthread_mutex_unlock(&Mutex);
}

/* The program gives a 512-character buffer. */
int GetTaskbarMouseoverItem(WCHAR *MouseoverItem)
{
    char *Text = State();
    int N = Title(Line(Text, "hot", 0), MouseoverItem, 512);
    free(Text);
    return N > 0;
}

void GetTaskbarMouseoverInfo(int *MouseoverTaskbar, int *MouseoverAeroPeek, int *TaskbarHovered)
{
    *MouseoverTaskbar = *MouseoverAeroPeek = *TaskbarHovered = 0;
    Scan("mouseover", "%d %d %d", MouseoverTaskbar, MouseoverAeroPeek, TaskbarHovered);
}

void GetTaskbarInfo(RECT *Bounds, RECT *ListBounds, uint32_t *Edge, int *Pressed, int *Dragging, int *DraggingExternal)
{
    char *Text = State();
    const char *B = Line(Text, "bounds", 0), *L = Line(Text, "list", 0), *E = Line(Text, "edge", 0), *P = Line(Text, "pressed", 0), *D = Line(Text, "dragging", 0);
    *Bounds = *ListBounds = (RECT){ 0, 0, 0, 0 };
    *Edge = 3;
    *Pressed = *Dragging = *DraggingExternal = 0;
    if (B) sscanf(B, "%d %d %d %d", &Bounds->left, &Bounds->top, &Bounds->right, &Bounds->bottom);
    if (L) sscanf(L, "%d %d %d %d", &ListBounds->left, &ListBounds->top, &ListBounds->right, &ListBounds->bottom);
    if (E) sscanf(E, "%u", Edge);
    if (P) sscanf(P, "%d", Pressed);
    if (D) sscanf(D, "%d %d", Dragging, DraggingExternal);
    free(Text);
}

/* The desktop peek's opacity while the pointer rests on the Show desktop strip. */
void GetAeroPeekInfo(uint32_t *Opacity)
{
    *Opacity = 0;
    Scan("aeropeek", "%u", Opacity);
}

void GetJumpListInfo(intptr_t *JumpListHandle, uint32_t *Opacity, RECT *Bounds)
{
    long Handle = 0;
    *Opacity = 0;
    *Bounds = (RECT){ 0, 0, 0, 0 };
    Scan("jumplist", "%ld %u %d %d %d %d", &Handle, Opacity, &Bounds->left, &Bounds->top, &Bounds->right, &Bounds->bottom);
    *JumpListHandle = Handle;
}

int GetTaskbarListIconSize(void)
{
    int Size = 32;
    Scan("iconsize", "%d", &Size);
    return Size;
}

/* The program gives a 1024-character buffer. */
void GetPopupItemInfo(WCHAR *PopupItem, uint32_t *PopupItemOpacity, int *PopupItemOffset)
{
    char *Text = State();
    const char *L = Line(Text, "popup", 0);
    *PopupItemOpacity = 0;
    *PopupItemOffset = 0;
    if (L) sscanf(L, "%u %d", PopupItemOpacity, PopupItemOffset);
    Title(L, PopupItem, 1024);
    free(Text);
}

/* The stand-in taskbar shows no settings panel. */
void GetSettingsItemInfo(WCHAR *SettingsItem, uint32_t *SettingsItemOpacity, RECT *SettingsItemParentBounds)
{
    SettingsItem[0] = 0;
    *SettingsItemOpacity = 0;
    *SettingsItemParentBounds = (RECT){ 0, 0, 0, 0 };
}

/* Queues "<Kind><link>" for the taskbar and waits up to 2 s for it to be taken. */
static int Request(char Kind, const WCHAR *Link)
{
    Window Server = FindWindow((const WCHAR *)u"TaskbarDockServer", NULL);
    char *Path = w2u(Link), *Line = NULL;
    int Ok = 0;
    if (Server && Path && XEnter())
    {
        Atom Requests = XA("TaskbarDock::PinRequests");
        asprintf(&Line, "%c%s\n", Kind, Path);
        XChangeProperty(Dpy, Server, Requests, XA("UTF8_STRING"), 8, PropModeAppend, (unsigned char *)Line, strlen(Line));
        Ok = XLeave();
        for (int Tries = 0; Ok && Tries < 100 && XEnter(); Tries++)
        {
            int N;
            Atom *List = XListProperties(Dpy, Server, &N), Waiting = 0;
            for (int I = 0; I < N; I++) Waiting |= List[I] == Requests;
            if (List) XFree(List);
            Ok = XLeave();
            if (!Waiting) break;
            usleep(20000);
        }
    }
    free(Path);
    free(Line);
    return Ok;
}

int Shell_PinToTaskbar(const WCHAR *LinkToPin)
{
    return Request('P', LinkToPin);
}

int Shell_UnPinFromTaskbar(const WCHAR *LinkToUnPin)
{
    return Request('U', LinkToUnPin);
}

/* Nothing to install: Mono handles native faults itself. */
void InstallCrashHandling(int IsUI, EXCEPTIONFILTER Callback)
{
}
