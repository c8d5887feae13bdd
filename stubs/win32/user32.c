/* Stand-in for user32.dll: the window functions the program imports, mapped onto X11.
   A window handle is an X window id. Mono gives each form an X frame (a child of the root) holding
   one client window, and Control.Handle is that client, so walks over top-level windows hand out a
   frame's only child when the frame carries no WM_CLASS. Posted messages are ClientMessages of type
   _SWF_PostMessageAtom (data.l = hwnd, msg, wParam, lParam), which Mono delivers to WndProc. A
   window marked with the property _STANDIN_REPLIES (the stand-in taskbar's) also answers sent
   messages: a _STANDIN_SENDMESSAGE ClientMessage (data.l = msg, wParam, lParam, reply window,
   serial) is answered by a _STANDIN_REPLY ClientMessage (data.l = serial, result) to the reply
   window. Parameters travel as 32 bits, as X carries them. */
#include <dlfcn.h>
#include <poll.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include "wstr.h"
#include "x11.h"
#include <X11/extensions/XResproto.h>
#include <X11/keysym.h>

typedef intptr_t HWND;
typedef int (*ENUMPROC)(HWND, intptr_t);

/* gdi32's BitBlt, taken from that stand-in itself: libgdiplus exports a BitBlt too, and when Mono
   loads it first, a call by plain name would reach that one. */
static int GdiBitBlt(intptr_t Dst, int X, int Y, int W, int H, intptr_t Src, int SrcX, int SrcY, uint32_t Rop)
{
    static int (*Blt)(intptr_t, int, int, int, int, intptr_t, int, int, uint32_t);
    if (!Blt) Blt = dlsym(dlopen("libgdi32.so", RTLD_LAZY), "BitBlt");
    return Blt(Dst, X, Y, W, H, Src, SrcX, SrcY, Rop);
}

static Window Root(void)
{
    return DefaultRootWindow(Dpy);
}

/* Children bottom to top; *N = 0 when the window is gone. Free with XFree. */
static Window *Children(Window W, unsigned *N, Window *Parent)
{
    Window R, P = 0, *C = NULL;
    *N = 0;
    XQueryTree(Dpy, W, &R, &P, &C, N);
    if (Parent) *Parent = P;
    return C;
}

static int HasClass(Window W)
{
    XClassHint H;
    if (!XGetClassHint(Dpy, W, &H)) return 0;
    XFree(H.res_name);
    XFree(H.res_class);
    return 1;
}

/* The handle of an X window that sits in a window list: a Mono frame gives its client. */
static Window Handle(Window W)
{
    unsigned N;
    Window *C = Children(W, &N, NULL);
    Window R = (N == 1 && !HasClass(W)) ? C[0] : W;
    if (C) XFree(C);
    return R;
}

/* The window that carries the name and position of a handle: a Mono client gives its frame. */
static Window Frame(Window W)
{
    unsigned N;
    Window P, GrandParent, *C = Children(W, &N, &P);
    if (C) XFree(C);
    if (!P || P == Root() || HasClass(W) || HasClass(P)) return W;
    C = Children(P, &N, &GrandParent);
    if (C) XFree(C);
    return GrandParent == Root() && N == 1 ? P : W;
}

/* The title (UTF-8, malloc'd, "" when none) of a window that carries it. */
static char *NameOf(Window W)
{
    Atom Type;
    int Format;
    unsigned long N, After;
    unsigned char *D = NULL;
    char *S = NULL;
    if (XGetWindowProperty(Dpy, W, XA("_NET_WM_NAME"), 0, 65536, False, XA("UTF8_STRING"), &Type, &Format, &N, &After, &D) == Success && D && Type == XA("UTF8_STRING"))
        S = strdup((char *)D);
    if (D) XFree(D);
    if (!S && XFetchName(Dpy, W, &S) && S)
    {
        char *T = strdup(S);
        XFree(S);
        S = T;
    }
    return S ? S : strdup("");
}

/* Class matches WM_CLASS (either part) and Name the title, both without case; NULL matches any. */
static int Matches(Window W, const char *Class, const char *Name)
{
    int Ok = 1;
    if (Class)
    {
        XClassHint H = { 0 };
        Ok = XGetClassHint(Dpy, W, &H) && (!strcasecmp(H.res_class, Class) || !strcasecmp(H.res_name, Class));
        if (H.res_name) XFree(H.res_name);
        if (H.res_class) XFree(H.res_class);
    }
    if (Ok && Name)
    {
        char *T = NameOf(W);
        Ok = !strcasecmp(T, Name);
        free(T);
    }
    return Ok;
}

static HWND Find(Window Parent, HWND After, const WCHAR *WClass, const WCHAR *WName)
{
    if (!XEnter()) return 0;
    char *Class = w2u(WClass), *Name = w2u(WName);
    unsigned N;
    Window *C = Children(Parent ? Parent : Root(), &N, NULL);
    HWND Found = 0;
    int Skipping = After != 0;
    for (int I = (int)N - 1; I >= 0 && !Found; I--)
    {
        HWND H = Handle(C[I]);
        if (Skipping) Skipping = H != After;
        else if (Matches(C[I], Class, Name)) Found = H;
    }
    if (C) XFree(C);
    free(Class);
    free(Name);
    XLeave();
    return Found;
}

HWND FindWindow(const WCHAR *ClassName, const WCHAR *WindowName)
{
    return Find(0, 0, ClassName, WindowName);
}

HWND FindWindowEx(HWND Parent, HWND ChildAfter, const WCHAR *ClassName, const WCHAR *WindowName)
{
    return Find(Parent, ChildAfter, ClassName, WindowName);
}

/* Top-level handles, top of the stacking order first; malloc'd. */
static HWND *TopLevels(int *Count)
{
    unsigned N;
    Window *C = Children(Root(), &N, NULL);
    HWND *List = malloc((N + 1) * sizeof(HWND));
    for (unsigned I = 0; I < N; I++) List[I] = Handle(C[N - 1 - I]);
    if (C) XFree(C);
    *Count = N;
    return List;
}

int EnumWindows(ENUMPROC Proc, intptr_t LParam)
{
    if (!XEnter()) return 0;
    int N;
    HWND *List = TopLevels(&N);
    XLeave();
    for (int I = 0; I < N && Proc(List[I], LParam); I++);
    free(List);
    return 1;
}

static void Post(Window W, int Msg, intptr_t WParam, intptr_t LParam)
{
    XEvent E = { 0 };
    E.xclient.type = ClientMessage;
    E.xclient.window = W;
    E.xclient.message_type = XA("_SWF_PostMessageAtom");
    E.xclient.format = 32;
    E.xclient.data.l[0] = W;
    E.xclient.data.l[1] = Msg;
    E.xclient.data.l[2] = WParam;
    E.xclient.data.l[3] = LParam;
    XSendEvent(Dpy, W, False, 0, &E);
}

/* HWND_BROADCAST (0xFFFF) posts to every top-level window. */
int PostMessage(HWND H, int Msg, intptr_t WParam, intptr_t LParam)
{
    if (!H || !XEnter()) return 0;
    if (H == 0xFFFF)
    {
        int N;
        HWND *List = TopLevels(&N);
        for (int I = 0; I < N; I++) Post(List[I], Msg, WParam, LParam);
        free(List);
        XLeave();
        return 1;
    }
    Post(H, Msg, WParam, LParam);
    return XLeave();
}

static long NowMs(void)
{
    struct timespec T;
    clock_gettime(CLOCK_MONOTONIC, &T);
    return T.tv_sec * 1000 + T.tv_nsec / 1000000;
}

/* Sends to a stand-in window and waits for its reply (TimeoutMs < 0: while the window lives).
   Any other window can only be posted to: Mono has no way to answer, so the result is 0. */
static int Send(HWND H, int Msg, intptr_t WParam, intptr_t LParam, long TimeoutMs, intptr_t *Result)
{
    static Window ReplyWindow;
    static long Serial;
    *Result = 0;
    if (!H || !XEnter()) return 0;
    if (!LongProp(H, XA("_STANDIN_REPLIES")))
    {
        Post(H, Msg, WParam, LParam);
        XLeave();
        return 0;
    }
    if (!ReplyWindow)
        ReplyWindow = XCreateWindow(Dpy, Root(), 0, 0, 1, 1, 0, 0, InputOnly, CopyFromParent, 0, NULL);
    while (XPending(Dpy))
    {
        XEvent Old;
        XNextEvent(Dpy, &Old);
    }
    XEvent E = { 0 };
    E.xclient.type = ClientMessage;
    E.xclient.window = H;
    E.xclient.message_type = XA("_STANDIN_SENDMESSAGE");
    E.xclient.format = 32;
    E.xclient.data.l[0] = Msg;
    E.xclient.data.l[1] = WParam;
    E.xclient.data.l[2] = LParam;
    E.xclient.data.l[3] = ReplyWindow;
    E.xclient.data.l[4] = ++Serial;
    XSendEvent(Dpy, H, False, 0, &E);
    Atom Reply = XA("_STANDIN_REPLY");
    long Start = NowMs(), Checked = Start;
    int Answered = 0;
    while (!Answered && !XErr && (TimeoutMs < 0 || NowMs() - Start < TimeoutMs))
    {
        struct pollfd P = { ConnectionNumber(Dpy), POLLIN, 0 };
        if (!XPending(Dpy)) poll(&P, 1, 20);
        while (XPending(Dpy) && !Answered)
        {
            XNextEvent(Dpy, &E);
            Answered = E.type == ClientMessage && E.xclient.message_type == Reply && E.xclient.data.l[0] == Serial;
        }
        if (NowMs() - Checked > 250)
        {
            XWindowAttributes A;
            XGetWindowAttributes(Dpy, H, &A);
            Checked = NowMs();
        }
    }
    if (Answered) *Result = E.xclient.data.l[1];
    XLeave();
    return Answered;
}

intptr_t SendMessage(HWND H, int Msg, intptr_t WParam, intptr_t LParam)
{
    intptr_t Result;
    Send(H, Msg, WParam, LParam, -1, &Result);
    return Result;
}

intptr_t SendMessageTimeout(HWND H, int Msg, intptr_t WParam, intptr_t LParam, uint32_t Flags, uint32_t Timeout, intptr_t *Result)
{
    return Send(H, Msg, WParam, LParam, Timeout, Result);
}

/* 0xC000 + the X atom of the name: the same number in every process on the display. */
int RegisterWindowMessage(const WCHAR *Name)
{
    if (!XEnter()) return 0;
    char *N = w2u(Name);
    int Msg = 0xC000 | (XA(N) & 0x3FFF);
    free(N);
    XLeave();
    return Msg;
}

static int Attributes(HWND H, XWindowAttributes *A)
{
    memset(A, 0, sizeof *A);
    return H && XEnter() && (XGetWindowAttributes(Dpy, H, A), XLeave());
}

int IsWindow(HWND H)
{
    XWindowAttributes A;
    return Attributes(H, &A);
}

int IsWindowVisible(HWND H)
{
    XWindowAttributes A;
    return Attributes(H, &A) && A.map_state == IsViewable;
}

int IsIconic(HWND H)
{
    if (!H || !XEnter()) return 0;
    int Iconic = LongProp(Frame(H), XA("WM_STATE")) == IconicState;
    XLeave();
    return Iconic;
}

/* Only GW_CHILD (5), the topmost child, is asked for. */
HWND GetWindow(HWND H, int Cmd)
{
    if (!H || Cmd != 5 || !XEnter()) return 0;
    unsigned N;
    Window *C = Children(H, &N, NULL);
    HWND Child = N ? Handle(C[N - 1]) : 0;
    if (C) XFree(C);
    XLeave();
    return Child;
}

/* Only GA_ROOT (2), the top-level window, is asked for. */
HWND GetAncestor(HWND H, uint32_t Flags)
{
    if (!H || !XEnter()) return 0;
    unsigned N;
    Window W = H, P;
    Window *C = Children(W, &N, &P);
    while (C ? XFree(C) : 0, P && P != Root())
    {
        W = P;
        C = Children(W, &N, &P);
    }
    HWND R = P ? Handle(W) : 0;
    return XLeave() ? R : 0;
}

/* The process comes from _NET_WM_PID, else from the X server's X-Resource client ids; the thread
   id returned is the process id. */
uint32_t GetWindowThreadProcessId(HWND H, int *ProcessId)
{
    Display *dpy;
    long Pid = 0;
    if (H && (dpy = XEnter()))
    {
        int Op, Ev, Er;
        Pid = LongProp(Frame(H), XA("_NET_WM_PID"));
        if (!Pid && XQueryExtension(dpy, "X-Resource", &Op, &Ev, &Er))
        {
            xXResQueryClientIdsReq *Req;
            xXResQueryClientIdsReply Rep;
            xXResClientIdSpec Spec = { H, X_XResLocalClientPIDMask };
            LockDisplay(dpy);
            GetReq(XResQueryClientIds, Req);
            Req->reqType = Op;
            Req->XResReqType = X_XResQueryClientIds;
            Req->numSpecs = 1;
            Req->length += sz_xXResClientIdSpec >> 2;
            Data(dpy, (char *)&Spec, sz_xXResClientIdSpec);
            if (_XReply(dpy, (xReply *)&Rep, 0, xFalse))
            {
                long Len = Rep.length * 4;
                unsigned char *Buf = malloc(Len + 4);
                _XRead(dpy, (char *)Buf, Len);
                if (Rep.numIds && Len >= 16) Pid = *(CARD32 *)(Buf + 12);
                free(Buf);
            }
            UnlockDisplay(dpy);
            SyncHandle();
        }
        if (!XLeave()) Pid = 0;
    }
    if (ProcessId) *ProcessId = Pid;
    return Pid;
}

static int HasState(Window W, Atom State)
{
    Atom Type;
    int Format;
    unsigned long N, After;
    unsigned char *D = NULL;
    int Found = 0;
    if (XGetWindowProperty(Dpy, W, XA("_NET_WM_STATE"), 0, 64, False, XA_ATOM, &Type, &Format, &N, &After, &D) == Success && D)
        for (unsigned long I = 0; I < N; I++) Found |= ((Atom *)D)[I] == State;
    if (D) XFree(D);
    return Found;
}

/* GWL_EXSTYLE (-20): WS_EX_TOPMOST is _NET_WM_STATE_ABOVE, WS_EX_TOOLWINDOW _NET_WM_STATE_SKIP_TASKBAR;
   GWL_HWNDPARENT (-8): the owner, WM_TRANSIENT_FOR. */
static uint32_t Long(HWND H, int Index)
{
    Window F = Frame(H), Owner = 0;
    if (Index == -8) return XGetTransientForHint(Dpy, F, &Owner) ? Handle(Owner) : 0;
    if (Index != -20) return 0;
    return (HasState(F, XA("_NET_WM_STATE_ABOVE")) ? 0x8 : 0) | (HasState(F, XA("_NET_WM_STATE_SKIP_TASKBAR")) ? 0x80 : 0);
}

uint32_t GetWindowLong(HWND H, uint32_t Index)
{
    if (!H || !XEnter()) return 0;
    uint32_t V = Long(H, Index);
    XLeave();
    return V;
}

uint32_t SetWindowLong(HWND H, uint32_t Index, uint32_t Value)
{
    if (!H || !XEnter()) return 0;
    Window F = Frame(H);
    uint32_t Old = Long(H, Index);
    if ((int)Index == -8)
        XSetTransientForHint(Dpy, F, Value ? Frame(Value) : None);
    else if ((int)Index == -20)
    {
        Atom States[2];
        int N = 0;
        if (Value & 0x8) States[N++] = XA("_NET_WM_STATE_ABOVE");
        if (Value & 0x80) States[N++] = XA("_NET_WM_STATE_SKIP_TASKBAR");
        XChangeProperty(Dpy, F, XA("_NET_WM_STATE"), XA_ATOM, 32, PropModeReplace, (unsigned char *)States, N);
    }
    XLeave();
    return Old;
}

int SetProp(HWND H, const WCHAR *Name, intptr_t Value)
{
    if (!H || !XEnter()) return 0;
    char *N = w2u(Name);
    long V = Value;
    XChangeProperty(Dpy, H, XA(N), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&V, 1);
    free(N);
    return XLeave();
}

intptr_t GetProp(HWND H, const WCHAR *Name)
{
    if (!H || !XEnter()) return 0;
    char *N = w2u(Name);
    Atom A = XInternAtom(Dpy, N, True);
    long V = A ? LongProp(H, A) : 0;
    free(N);
    return XLeave() ? V : 0;
}

/* HWND_TOP (0), HWND_BOTTOM (1), HWND_TOPMOST (-1) or a window to go below; SWP_SHOWWINDOW (0x40)
   and SWP_HIDEWINDOW (0x80) map or unmap. */
int SetWindowPos(HWND H, HWND After, int X, int Y, int Cx, int Cy, uint32_t Flags)
{
    if (!H || !XEnter()) return 0;
    Window F = Frame(H);
    XWindowChanges C = { .x = X, .y = Y, .width = Cx > 0 ? Cx : 1, .height = Cy > 0 ? Cy : 1 };
    unsigned Mask = (Flags & 2 ? 0 : CWX | CWY) | (Flags & 1 ? 0 : CWWidth | CWHeight);
    if (!(Flags & 4) && After != -2)
    {
        Mask |= CWStackMode;
        C.stack_mode = After == 1 ? Below : Above;
        if (After != 0 && After != 1 && After != -1)
        {
            C.sibling = Frame(After);
            C.stack_mode = Below;
            Mask |= CWSibling;
        }
    }
    XConfigureWindow(Dpy, F, Mask, &C);
    if (Flags & 0x40) XMapWindow(Dpy, F);
    if (Flags & 0x80) XUnmapWindow(Dpy, F);
    return XLeave();
}

/* Returns whether the window was visible before. */
int ShowWindow(HWND H, int Cmd)
{
    XWindowAttributes A;
    if (!Attributes(H, &A) || !XEnter()) return 0;
    Window F = Frame(H);
    if (Cmd == 0) XUnmapWindow(Dpy, F);
    else if (Cmd == 2 || Cmd == 6 || Cmd == 7 || Cmd == 11) XIconifyWindow(Dpy, F, DefaultScreen(Dpy));
    else XMapWindow(Dpy, H), XMapWindow(Dpy, F);
    XLeave();
    return A.map_state == IsViewable;
}

int SetForegroundWindow(HWND H)
{
    XWindowAttributes A;
    if (!Attributes(H, &A) || !XEnter()) return 0;
    XRaiseWindow(Dpy, Frame(H));
    if (A.map_state == IsViewable) XSetInputFocus(Dpy, H, RevertToParent, CurrentTime);
    return XLeave();
}

int GetWindowRect(HWND H, RECT *Rect)
{
    if (!H || !XEnter()) return 0;
    Window F = Frame(H), Child;
    XWindowAttributes A = { 0 };
    int X = 0, Y = 0;
    XGetWindowAttributes(Dpy, F, &A);
    XTranslateCoordinates(Dpy, F, Root(), 0, 0, &X, &Y, &Child);
    if (!XLeave()) return 0;
    *Rect = (RECT){ X, Y, X + A.width, Y + A.height };
    return 1;
}

int GetCursorPos(POINT *Point)
{
    if (!XEnter()) return 0;
    Window R, C;
    int Wx, Wy;
    unsigned Mask;
    XQueryPointer(Dpy, Root(), &R, &C, &Point->x, &Point->y, &Wx, &Wy, &Mask);
    return XLeave();
}

int ScreenToClient(HWND H, POINT *Point)
{
    if (!H || !XEnter()) return 0;
    Window Child;
    XTranslateCoordinates(Dpy, Root(), H, Point->x, Point->y, &Point->x, &Point->y, &Child);
    return XLeave();
}

/* The deepest visible window under the point. */
HWND WindowFromPoint(POINT Point)
{
    if (!XEnter()) return 0;
    Window W = Root(), Found = Root();
    int X = Point.x, Y = Point.y;
    while (W)
    {
        unsigned N;
        Window *C = Children(W, &N, NULL), Next = 0;
        for (int I = (int)N - 1; I >= 0 && !Next; I--)
        {
            XWindowAttributes A;
            if (XGetWindowAttributes(Dpy, C[I], &A) && A.map_state == IsViewable && X >= A.x && Y >= A.y && X < A.x + A.width + 2 * A.border_width && Y < A.y + A.height + 2 * A.border_width)
            {
                Next = C[I];
                X -= A.x + A.border_width;
                Y -= A.y + A.border_width;
            }
        }
        if (C) XFree(C);
        if (Next) Found = Next;
        W = Next;
    }
    XErr = 0;
    XLeave();
    return Found;
}

/* Asks the window to repaint: an Expose event for the whole window. */
int RedrawWindow(HWND H, void *UpdateRect, void *UpdateRegion, uint32_t Flags)
{
    if (!H || !XEnter()) return 0;
    XClearArea(Dpy, H, 0, 0, 0, 0, True);
    return XLeave();
}

/* Only WM_NCACTIVATE (0x86) reaches here; its default answer is TRUE. */
intptr_t DefWindowProc(HWND H, int Msg, intptr_t WParam, intptr_t LParam)
{
    return Msg == 0x86;
}

/* SPI_GETFOREGROUNDLOCKTIMEOUT (0x2000) and SPI_SETFOREGROUNDLOCKTIMEOUT (0x2001), kept per process. */
int SystemParametersInfo(uint32_t Action, int UiParam, void *PvParam, int WinIni)
{
    static uint32_t ForegroundLockTimeout = 200000;
    if (Action == 0x2000) *(uint32_t *)PvParam = ForegroundLockTimeout;
    else if (Action == 0x2001) ForegroundLockTimeout = (uint32_t)(uintptr_t)PvParam;
    else return 0;
    return 1;
}

int GetWindowText(HWND H, WCHAR *Text, int MaxCount)
{
    if (MaxCount > 0) Text[0] = 0;
    if (!H || !XEnter()) return 0;
    char *S = NameOf(Frame(H));
    int N = u2w(S, Text, MaxCount);
    free(S);
    XLeave();
    return N;
}

int GetWindowTextLength(HWND H)
{
    if (!H || !XEnter()) return 0;
    char *S = NameOf(Frame(H));
    int N = u2w(S, NULL, 0);
    free(S);
    XLeave();
    return N;
}

/* No Windows modules exist here, so there are no string resources (see LoadLibraryEx). */
int LoadString(intptr_t Instance, uint32_t Id, WCHAR *Buffer, int BufferMax)
{
    if (BufferMax > 0) Buffer[0] = 0;
    return 0;
}

/* Virtual keys the program asks about: mouse buttons, Shift, Ctrl, Alt, Escape, digits, letters. */
short GetAsyncKeyState(int Key)
{
    static const struct { int Vk; KeySym Sym; } Keys[] = { { 0x10, XK_Shift_L }, { 0x10, XK_Shift_R }, { 0x11, XK_Control_L }, { 0x11, XK_Control_R }, { 0x12, XK_Alt_L }, { 0x12, XK_Alt_R }, { 0x1B, XK_Escape } };
    if (!XEnter()) return 0;
    int Down = 0;
    if (Key >= 1 && Key <= 4)
    {
        Window R, C;
        int X, Y, Wx, Wy;
        unsigned Mask = 0;
        XQueryPointer(Dpy, Root(), &R, &C, &X, &Y, &Wx, &Wy, &Mask);
        Down = Mask & (Key == 1 ? Button1Mask : Key == 2 ? Button3Mask : Button2Mask);
    }
    else
    {
        char Map[32];
        XQueryKeymap(Dpy, Map);
        for (unsigned I = 0; I <= sizeof Keys / sizeof *Keys; I++)
        {
            KeySym Sym = 0;
            if (I < sizeof Keys / sizeof *Keys) Sym = Keys[I].Vk == Key ? Keys[I].Sym : 0;
            else if (Key >= '0' && Key <= '9') Sym = Key;
            else if (Key >= 'A' && Key <= 'Z') Sym = Key + 32;
            KeyCode Code = Sym ? XKeysymToKeycode(Dpy, Sym) : 0;
            if (Code && (Map[Code / 8] & (1 << (Code % 8)))) Down = 1;
        }
    }
    XLeave();
    return Down ? (short)0x8000 : 0;
}

/* One monitor: the X screen. */
intptr_t MonitorFromPoint(POINT Point, uint32_t Flags)
{
    return 1;
}

typedef struct { int Size; RECT Monitor, Work; uint32_t Flags; } MONITORINFO;

int GetMonitorInfo(intptr_t Monitor, MONITORINFO *Info)
{
    if (!XEnter()) return 0;
    Info->Monitor = (RECT){ 0, 0, DisplayWidth(Dpy, DefaultScreen(Dpy)), DisplayHeight(Dpy, DefaultScreen(Dpy)) };
    Info->Work = Info->Monitor;
    Info->Flags = 1;
    return XLeave();
}

void DisableProcessWindowsGhosting(void)
{
}

/* No icon handles are made here (Mono's Icon.Handle is its own), so there is nothing to draw. */
int DrawIconEx(intptr_t Dc, int X, int Y, intptr_t Icon, int Cx, int Cy, int Step, intptr_t Brush, int Flags)
{
    return 0;
}

int GetIconInfo(intptr_t Icon, void *Info)
{
    return 0;
}

static intptr_t WindowDc(HWND H, int Whole)
{
    if (!XEnter()) return 0;
    Window W = H ? (Whole ? Frame(H) : (Window)H) : Root();
    XLeave();
    return WINDOW_DC | W;
}

intptr_t GetDC(HWND H)
{
    return WindowDc(H, 0);
}

intptr_t GetWindowDC(HWND H)
{
    return WindowDc(H, 1);
}

int ReleaseDC(HWND H, intptr_t Dc)
{
    return 1;
}

/* Moves and sizes the window and copies the source DC's pixels (premultiplied, so drawn over
   black: without a compositor an X window has no per-pixel alpha) into it. */
int UpdateLayeredWindow(HWND H, intptr_t DcDst, POINT *PtDst, POINT *Size, intptr_t DcSrc, POINT *PtSrc, uint32_t Key, void *Blend, uint32_t Flags)
{
    XWindowAttributes A;
    if (!Attributes(H, &A) || !XEnter()) return 0;
    Window F = Frame(H);
    if (PtDst) XMoveWindow(Dpy, F, PtDst->x, PtDst->y);
    if (Size) XResizeWindow(Dpy, F, Size->x, Size->y);
    if (!XLeave()) return 0;
    return !DcSrc || GdiBitBlt(WINDOW_DC | H, 0, 0, Size ? Size->x : A.width, Size ? Size->y : A.height, DcSrc, PtSrc ? PtSrc->x : 0, PtSrc ? PtSrc->y : 0, 0xCC0020);
}
