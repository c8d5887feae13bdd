/* Stand-in for Explorer's taskbar with the product's part inside it, a separate X11 process.
   Usage: explorer BUTTONS-FILE. The file has one button a line: title TAB pinned link path (empty
   when not pinned) TAB running (0/1); # starts a comment; a line "@top" puts the taskbar at the top
   of the screen instead of the bottom. It is re-read when it changes and
   rewritten on pin and unpin, which also copy or delete the link in the taskbar's pinned folder
   (~/.config/Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar).
   Windows: Shell_TrayWnd at the bottom or top (> ReBarWindow32 > MSTaskSwWClass > MSTaskListWClass), the
   top-level Start "Button", unmapped TaskbarDockServer and TaskListThumbnailWnd; all answer sent
   messages (_STANDIN_REPLIES, see stubs/win32/user32.c). TaskbarDockUICreated (wParam: listener)
   is answered with TaskbarDockCreated (wParam: server, lParam: listener), which is also broadcast
   with lParam 0 at start; listeners then get the NotificationMessages as pointer events change
   the state, and the RequestMessages are answered. While a button is dragged (left button held
   and moved over 4 px) it stays the hot button and is published and drawn moved by the pointer's
   movement since the press, with TaskbarListContentsChanged on each move; on release it goes back.
   The mouse is blocked for the drag: TaskbarMouseMessageBlockingEnabled is sent when it starts.
   The TaskbarDock::State property of Shell_TrayWnd (UTF-8 lines, screen pixels; item bounds
   relative to the taskbar) is what the ShellIntegration stand-in reads:
     bounds L T R B | list L T R B | edge 3 (bottom) or 1 (top) | pressed BUTTONS | dragging DRAGGING EXTERNAL
     mouseover TASKBAR AEROPEEK HOVERED | aeropeek OPACITY | iconsize 32 | hot<TAB>TITLE
     popup OPACITY OFFSET<TAB>TITLE | jumplist WINDOW OPACITY L T R B
     item L T R B ISCHILD RUNNING<TAB>TITLE (one per button)
   The last SetAeroPeekOffset posted to the server is kept in its TaskbarDock::AeroPeekOffset.
   Pin requests come as lines "P<link>" / "U<link>" in TaskbarDock::PinRequests of the server.
   Button icons are the PNG files the program writes (TaskbarListIconChanged) under
   ~/.local/share/TaskbarDock/TaskbarPinnedAppIcons and ...Badges. The Recycle Bin's jump list,
   TaskbarDock::RecycleBinJumpList (title TAB program TAB arguments a line), opens on a right
   click of the "Recycle Bin" button. The plus icon's window that the program publishes on Shell_TrayWnd
   (TaskbarDock::PlusIcon::hwnd) is moved to the top right of Start with it. Shell_TrayWnd is also the notification area: it owns the X system
   tray selection _NET_SYSTEM_TRAY_S0 and docks the icon windows that ask (SYSTEM_TRAY_REQUEST_DOCK) at
   its right end, one square of the bar's height each, left of the Show desktop strip at the far end,
   whose mouseover and desktop peek opacity are published with their notifications. The unmapped
   ExplorerRestart window, with TaskbarDock::ExplorerRestart::SignalWindow set, is the restart helper:
   it answers SignalExplorerRestart with 48104, and the taskbar then starts anew as a new process. */
#define _GNU_SOURCE
#include <locale.h>
#include <png.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <wctype.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include "wstr.h"

#define BAR 40
#define START 48
#define SLOT 60
#define ICON 32
#define MAXBUTTONS 64
#define TASK 24
#define PEEK 12

typedef struct { uint32_t *Pixels; int W, H, X, Y; } IMAGE;
typedef struct { char Title[512], Link[4096]; int Running, Nub, OwnJumpList; IMAGE Icon, Badge; } BUTTON;

enum { UICREATED, CREATED, MOUSEOVER, PRESSED, DRAGGING, CONTENTS, HOTITEM, POPUP, POPUPINFO, FORCECONTENTS, FORCEPOSITIONS, ICONCHANGED, ICONCOLOR, JUMPLISTDISABLE, NUBMODE, NUBENABLED, NUBOPACITY, BLOCKPAINTING, AEROPEEKOFFSET, BOUNDS, PEEKMOUSEOVER, PEEKOPACITY, BLOCKING, MESSAGES };
static const char *Names[MESSAGES] = { "TaskbarDockUICreated", "TaskbarDockCreated", "TaskbarMouseoverChanged", "TaskbarPressedChanged", "TaskbarDraggingChanged", "TaskbarListContentsChanged", "TaskbarListMouseoverItemChanged", "TaskbarListPopupItemChanged", "TaskbarListPopupItemInfoChanged", "TaskbarListForceUpdateContents", "TaskbarListForceSendExactPositions", "TaskbarListIconChanged", "GetIconColor", "JumpListDisable", "NubSetMode", "NubSetEnabled", "NubSetOpacity", "SetBlockPainting", "SetAeroPeekOffset", "TaskbarBoundsChanged", "AeroPeekMouseoverChanged", "AeroPeekOpacityChanged", "TaskbarMouseMessageBlockingEnabled" };
static long Msg[MESSAGES], RestartMsg;

static Display *D;
static Window Root, Tray, List, Start, Server, Thumbnails, Jump, Signal, Clients[16], Icons[16];
static int Width, Top, ClientCount, IconCount, Count, Hot = -1, Popup = -1, Shown, Target, Mouseover, Hovered, Pressed, Dragging, PressX, PointerX, JumpShown, PaintLater, Peek, PeekShown, Restart;
static long HotSince, EnterAt, LeaveAt, BlockUntil, Checked, PeekSince;
static BUTTON Buttons[MAXBUTTONS];
static const char *File;
static struct stat FileStat;
static XImage *Canvas;
static XFontStruct *Letters;
static char Tasks[8][3][1024];
static int TaskCount;

static long Now(void)
{
    struct timespec T;
    clock_gettime(CLOCK_MONOTONIC, &T);
    return T.tv_sec * 1000 + T.tv_nsec / 1000000;
}

static Atom A(const char *Name)
{
    return XInternAtom(D, Name, False);
}

/* The number RegisterWindowMessage gives the name (see stubs/win32/user32.c). */
static long Registered(const char *Name)
{
    return 0xC000 | (A(Name) & 0x3FFF);
}

static int Ignore(Display *Dpy, XErrorEvent *E)
{
    return 0;
}

static void Post(Window W, long Message, long WParam, long LParam)
{
    XEvent E = { .xclient = { .type = ClientMessage, .window = W, .message_type = A("_SWF_PostMessageAtom"), .format = 32 } };
    E.xclient.data.l[0] = W;
    E.xclient.data.l[1] = Message;
    E.xclient.data.l[2] = WParam;
    E.xclient.data.l[3] = LParam;
    XSendEvent(D, W, False, 0, &E);
}

static void Notify(int Which)
{
    for (int I = 0; I < ClientCount; I++) Post(Clients[I], Msg[Which], 0, 0);
}

/* Posts to every top-level window (a Mono frame's client window for a frame). */
static void Broadcast(long Message, long WParam, long LParam)
{
    Window R, P, *C = NULL, *Sub = NULL;
    unsigned N = 0, K = 0;
    XClassHint H;
    XQueryTree(D, Root, &R, &P, &C, &N);
    for (unsigned I = 0; I < N; I++)
    {
        int Classed = XGetClassHint(D, C[I], &H);
        if (Classed) XFree(H.res_name), XFree(H.res_class);
        if (!XQueryTree(D, C[I], &R, &P, &Sub, &K)) K = 0;
        Post(!Classed && K == 1 ? Sub[0] : C[I], Message, WParam, LParam);
        if (Sub) XFree(Sub), Sub = NULL;
    }
    if (C) XFree(C);
}

/* Home-relative folder as Mono's Environment.GetFolderPath finds it. */
static void Folder(char *Out, const char *XdgVariable, const char *Default, const char *Rest)
{
    const char *Xdg = getenv(XdgVariable), *Home = getenv("HOME");
    if (Xdg && *Xdg) snprintf(Out, 4096, "%s/%s", Xdg, Rest);
    else snprintf(Out, 4096, "%s/%s/%s", Home ? Home : "", Default, Rest);
}

static void DataFile(char *Out, const char *Kind, const char *Title, const char *Extension)
{
    char Rest[2048];
    snprintf(Rest, sizeof Rest, "TaskbarDock/%s/%s%s", Kind, Title, Extension);
    Folder(Out, "XDG_DATA_HOME", ".local/share", Rest);
}

static void MakeParents(const char *Path)
{
    char P[4096];
    snprintf(P, sizeof P, "%s", Path);
    for (char *S = strchr(P + 1, '/'); S; S = strchr(S + 1, '/'))
    {
        *S = 0;
        mkdir(P, 0755);
        *S = '/';
    }
}

/* X and Y of the [Offset] section the program writes beside an icon. */
static void ReadOffset(const char *Path, int *X, int *Y)
{
    char Line[256];
    FILE *F = fopen(Path, "r");
    *X = *Y = 0;
    while (F && fgets(Line, sizeof Line, F))
    {
        if (!strncasecmp(Line, "X=", 2)) *X = atoi(Line + 2);
        if (!strncasecmp(Line, "Y=", 2)) *Y = atoi(Line + 2);
    }
    if (F) fclose(F);
}

static void LoadImage(IMAGE *I, const char *Kind, const char *Title)
{
    char Path[4096];
    png_image P = { .version = PNG_IMAGE_VERSION };
    free(I->Pixels);
    memset(I, 0, sizeof *I);
    DataFile(Path, Kind, Title, ".png");
    if (!png_image_begin_read_from_file(&P, Path)) return;
    P.format = PNG_FORMAT_BGRA;
    I->Pixels = malloc(PNG_IMAGE_SIZE(P));
    if (!png_image_finish_read(&P, NULL, I->Pixels, 0, NULL))
    {
        free(I->Pixels);
        I->Pixels = NULL;
        return;
    }
    I->W = P.width;
    I->H = P.height;
    DataFile(Path, Kind, Title, ".ini");
    ReadOffset(Path, &I->X, &I->Y);
}

static void LoadIcons(BUTTON *B)
{
    LoadImage(&B->Icon, "TaskbarPinnedAppIcons", B->Title);
    LoadImage(&B->Badge, "TaskbarPinnedAppBadges", B->Title);
}

/* The colour of a button without an icon of its own. */
static uint32_t Colour(const char *Title)
{
    uint32_t H = 5381;
    while (*Title) H = H * 33 + (unsigned char)*Title++;
    return 0xFF404040 + ((H * 2654435761u) >> 8 & 0x7F7F7F);
}

/* The notification hash of a title: 1 + the sum of (position + 1) * its lower-cased UTF-16 units. */
static uint32_t TitleHash(const char *Title)
{
    WCHAR W[512];
    int N = u2w(Title, W, 512);
    uint32_t H = 1;
    for (int I = 0; I < N; I++) H += (uint32_t)(I + 1) * (uint16_t)towlower(W[I]);
    return H;
}

/* The button of a communication token, the global atom of its title. */
static BUTTON *ByToken(long Token)
{
    char *Name = XGetAtomName(D, Token & 0x3FFF);
    BUTTON *Found = NULL;
    for (int I = 0; Name && I < Count && !Found; I++)
        if (!strcmp(Buttons[I].Title, Name)) Found = &Buttons[I];
    if (Name) XFree(Name);
    return Found;
}

/* A button's left edge on the taskbar, moved with the pointer while it is dragged. */
static int Left(int I)
{
    return START + I * SLOT + (Dragging && I == Hot ? PointerX - PressX : 0);
}

static void Publish(void)
{
    char *S;
    size_t N;
    FILE *M = open_memstream(&S, &N);
    XWindowAttributes J = { 0 };
    if (JumpShown) XGetWindowAttributes(D, Jump, &J);
    fprintf(M, "bounds 0 %d %d %d\nlist %d %d %d %d\nedge %d\npressed %d\ndragging %d 0\nmouseover %d %d %d\naeropeek %d\niconsize %d\n", Top, Width, Top + BAR, START, Top, Width, Top + BAR, Top ? 3 : 1, Pressed, Dragging, Mouseover, Peek, Hovered, PeekShown, ICON);
    fprintf(M, "hot\t%s\npopup %d %d\t%s\n", Hot >= 0 ? Buttons[Hot].Title : "", Popup >= 0 ? Shown : 0, Top ? Top : BAR, Popup >= 0 ? Buttons[Popup].Title : "");
    fprintf(M, "jumplist %lu %d %d %d %d %d\n", JumpShown ? Jump : 0, JumpShown ? 255 : 0, J.x, J.y, J.x + J.width, J.y + J.height);
    for (int I = 0; I < Count; I++)
        fprintf(M, "item %d 0 %d %d 0 %d\t%s\n", Left(I), Left(I) + SLOT, BAR, Buttons[I].Running, Buttons[I].Title);
    fclose(M);
    XChangeProperty(D, Tray, A("TaskbarDock::State"), A("UTF8_STRING"), 8, PropModeReplace, (unsigned char *)S, N);
    free(S);
}

static void Fill(int X, int Y, int W, int H, uint32_t C)
{
    for (int R = Y < 0 ? 0 : Y; R < Y + H && R < BAR; R++)
        for (int K = X < 0 ? 0 : X; K < X + W && K < Width; K++) ((uint32_t *)Canvas->data)[R * Width + K] = C;
}

/* Draws an image scaled to Size x Size over the canvas (straight alpha). */
static void Draw(const IMAGE *I, int X, int Y, int Size)
{
    for (int R = 0; R < Size; R++)
        for (int K = 0; K < Size; K++)
        {
            uint32_t S = I->Pixels[(R * I->H / Size) * I->W + K * I->W / Size], Alpha = S >> 24, Out = 0xFF000000;
            if (!Alpha || Y + R < 0 || Y + R >= BAR || X + K < 0 || X + K >= Width) continue;
            uint32_t *P = &((uint32_t *)Canvas->data)[(Y + R) * Width + X + K];
            for (int B = 0; B < 24; B += 8) Out |= ((S >> B & 255) * Alpha + (*P >> B & 255) * (255 - Alpha)) / 255 << B;
            *P = Out;
        }
}

static void Paint(void)
{
    PaintLater = Now() < BlockUntil;
    if (PaintLater) return;
    GC G = DefaultGC(D, DefaultScreen(D));
    Fill(0, 0, Width, BAR, 0xFF1E2430);
    for (int I = 0; I < Count; I++)
    {
        BUTTON *B = &Buttons[I];
        int X = Left(I), Ix = X + (SLOT - ICON) / 2 + B->Icon.X, Iy = (BAR - ICON) / 2 + B->Icon.Y;
        if (I == Hot) Fill(X + 2, 2, SLOT - 4, BAR - 4, Pressed ? 0xFF465064 : 0xFF343C4C);
        if (B->Running) Fill(X + 6, BAR - 4, SLOT - 12, 3, 0xFF8CB4F0);
        if (B->Icon.Pixels) Draw(&B->Icon, Ix, Iy, ICON);
        else Fill(Ix, Iy, ICON, ICON, Colour(B->Title));
        if (B->Badge.Pixels) Draw(&B->Badge, X + (SLOT - ICON) / 2 + B->Badge.X, Iy + B->Badge.Y, ICON);
        if (B->Nub) Fill(X + SLOT / 2 - 3, 0, 6, 3, 0xFFFFFFFF);
    }
    Fill(Width - PEEK, 0, PEEK, BAR, Peek ? 0xFF465064 : 0xFF2C3444);
    Fill(Width - PEEK, 0, 1, BAR, 0xFF5A6478);
    XPutImage(D, Tray, G, Canvas, 0, 0, 0, 0, Width, BAR);
    for (int I = 0; I < Count && Letters; I++)
        if (!Buttons[I].Icon.Pixels)
        {
            XSetForeground(D, G, 0xFFFFFF);
            XDrawString(D, Tray, G, Left(I) + SLOT / 2 - 3, BAR / 2 + 4, Buttons[I].Title, 1);
        }
}

/* The docked notification icons, right to left from the bar's end; one its owner moved goes back. */
static void PlaceIcons(void)
{
    XWindowAttributes At;
    for (int I = 0; I < IconCount; I++)
        if (XGetWindowAttributes(D, Icons[I], &At) && (At.x != Width - PEEK - (I + 1) * BAR || At.y || At.width != BAR || At.height != BAR))
            XMoveResizeWindow(D, Icons[I], Width - PEEK - (I + 1) * BAR, 0, BAR, BAR);
}

static void Dock(Window W)
{
    if (IconCount == 16) return;
    XReparentWindow(D, W, Tray, 0, 0);
    Icons[IconCount++] = W;
    PlaceIcons();
    XMapRaised(D, W);
}

static void Undock(Window W)
{
    for (int I = 0; I < IconCount; I++)
        if (Icons[I] == W)
        {
            memmove(&Icons[I], &Icons[I + 1], (--IconCount - I) * sizeof *Icons);
            PlaceIcons();
        }
}

static void PaintLabels(Window W)
{
    GC G = DefaultGC(D, DefaultScreen(D));
    XSetForeground(D, G, 0xFFFFFF);
    if (W == Start && Letters) XDrawString(D, Start, G, 6, BAR / 2 + 4, "Start", 5);
    for (int I = 0; W == Jump && Letters && I < TaskCount; I++) XDrawString(D, Jump, G, 8, 4 + I * TASK + 16, Tasks[I][0], strlen(Tasks[I][0]));
}

static void Changed(int Which)
{
    Publish();
    Notify(Which);
    Paint();
}

/* The popup item's opacity steps to 255, or back to 0 where the item is let go, in Tick: the native
   part fades it so. */
static void SetPopup(int I)
{
    if (I >= 0 && I != Popup) Shown = 0;
    if (I >= 0) Popup = I;
    Target = I >= 0 ? 255 : 0;
}

static void SetHot(int I)
{
    if (I == Hot) return;
    Hot = I;
    HotSince = Now();
    if (Popup >= 0 && I >= 0 && I != Popup) SetPopup(-1);
    Changed(HOTITEM);
}

static void HideJumpList(void)
{
    if (!JumpShown) return;
    JumpShown = 0;
    XUnmapWindow(D, Jump);
    Publish();
}

/* The Recycle Bin button's tasks above it, unless the program shows its own jump list. */
static void ShowJumpList(int I)
{
    Atom Type;
    int Format;
    unsigned long N, After;
    unsigned char *Data = NULL;
    if (I < 0 || I >= Count || strcmp(Buttons[I].Title, "Recycle Bin") || Buttons[I].OwnJumpList) return;
    XGetWindowProperty(D, Tray, A("TaskbarDock::RecycleBinJumpList"), 0, 1 << 16, False, AnyPropertyType, &Type, &Format, &N, &After, &Data);
    TaskCount = 0;
    for (char *L = (char *)Data, *Next; L && *L && TaskCount < 8; L = Next)
    {
        Next = L + strcspn(L, "\n");
        if (*Next) *Next++ = 0;
        memset(Tasks[TaskCount], 0, sizeof Tasks[0]);
        sscanf(L, "%1023[^\t]\t%1023[^\t]\t%1023[^\n]", Tasks[TaskCount][0], Tasks[TaskCount][1], Tasks[TaskCount][2]);
        TaskCount++;
    }
    if (Data) XFree(Data);
    if (!TaskCount) return;
    XMoveResizeWindow(D, Jump, START + I * SLOT, Top ? Top - TaskCount * TASK - 8 : BAR, 220, TaskCount * TASK + 8);
    XMapRaised(D, Jump);
    JumpShown = 1;
    Publish();
}

static void RunTask(int I)
{
    char *Command;
    if (I < 0 || I >= TaskCount) return;
    size_t N = strlen(Tasks[I][1]);
    asprintf(&Command, "exec %s\"$0\" %s", N > 4 && !strcasecmp(Tasks[I][1] + N - 4, ".exe") ? "mono " : "", Tasks[I][2]);
    if (fork() == 0)
    {
        setsid();
        execl("/bin/sh", "sh", "-c", Command, Tasks[I][1], (char *)NULL);
        _exit(127);
    }
    free(Command);
}

/* The plus icon's window that the program publishes on Shell_TrayWnd (its top-level frame) goes to
   the top right of the Start button. */
static void PlacePlus(void)
{
    Atom Type;
    int Format;
    unsigned long N = 0, After;
    unsigned char *Data = NULL;
    XGetWindowProperty(D, Tray, A("TaskbarDock::PlusIcon::hwnd"), 0, 1, False, XA_CARDINAL, &Type, &Format, &N, &After, &Data);
    Window W = N ? *(long *)Data : 0, R, P, *C;
    unsigned K;
    XWindowAttributes At;
    if (Data) XFree(Data);
    while (W && XQueryTree(D, W, &R, &P, &C, &K))
    {
        if (C) XFree(C);
        if (P == Root) break;
        W = P;
    }
    if (W && XGetWindowAttributes(D, W, &At)) XMoveWindow(D, W, START - At.width, Top);
}

static void WriteButtons(void)
{
    FILE *F = fopen(File, "w");
    if (!F) return;
    fprintf(F, "# title<TAB>pinned link<TAB>running (0/1)\n");
    for (int I = 0; I < Count; I++) fprintf(F, "%s\t%s\t%d\n", Buttons[I].Title, Buttons[I].Link, Buttons[I].Running);
    fclose(F);
    stat(File, &FileStat);
}

static void ReadButtons(void)
{
    static BUTTON Old[MAXBUTTONS];
    int OldCount = Count;
    char Line[8192];
    FILE *F = fopen(File, "r");
    memcpy(Old, Buttons, sizeof Buttons);
    memset(Buttons, 0, sizeof Buttons);
    int AtTop = 0;
    for (Count = 0; F && Count < MAXBUTTONS && fgets(Line, sizeof Line, F);)
    {
        Line[strcspn(Line, "\r\n")] = 0;
        if (!strcmp(Line, "@top")) AtTop = 1;
        if (!Line[0] || Line[0] == '#' || Line[0] == '@') continue;
        char *Link = strchr(Line, '\t'), *Running = Link ? strchr(Link + 1, '\t') : NULL;
        if (Link) *Link++ = 0;
        if (Running) *Running++ = 0;
        BUTTON *B = &Buttons[Count++];
        snprintf(B->Title, sizeof B->Title, "%.511s", Line);
        snprintf(B->Link, sizeof B->Link, "%.4095s", Link ? Link : "");
        B->Running = Running && atoi(Running);
        for (int I = 0; I < OldCount; I++)
            if (!strcmp(Old[I].Title, B->Title)) B->Nub = Old[I].Nub, B->OwnJumpList = Old[I].OwnJumpList;
        LoadIcons(B);
    }
    for (int I = 0; I < OldCount; I++) free(Old[I].Icon.Pixels), free(Old[I].Badge.Pixels);
    if (F) fclose(F);
    stat(File, &FileStat);
    Top = AtTop ? 0 : DisplayHeight(D, DefaultScreen(D)) - BAR;
    XMoveWindow(D, Tray, 0, Top);
    XMoveWindow(D, Start, 0, Top);
    PlacePlus();
    if (Hot >= Count) Hot = -1;
    if (Popup >= Count) SetPopup(-1);
    HideJumpList();
}

/* Pins (a copy in the pinned folder, and its button) or unpins a link, as Explorer does. */
static void Pin(int On, const char *Path)
{
    const char *Name = strrchr(Path, '/') ? strrchr(Path, '/') + 1 : Path;
    char Title[512], Rest[4096], Pinned[4096], Command[8192];
    snprintf(Title, sizeof Title, "%s", Name);
    char *Dot = strrchr(Title, '.');
    if (Dot && Dot > Title) *Dot = 0;
    snprintf(Rest, sizeof Rest, "Microsoft/Internet Explorer/Quick Launch/User Pinned/TaskBar/%s", Name);
    Folder(Pinned, "XDG_CONFIG_HOME", ".config", Rest);
    int I = 0;
    while (I < Count && strcmp(Buttons[I].Title, Title) && strcmp(Buttons[I].Link, Path)) I++;
    if (On)
    {
        FILE *In = strcmp(Path, Pinned) ? fopen(Path, "rb") : NULL, *Out = NULL;
        MakeParents(Pinned);
        if (In && (Out = fopen(Pinned, "wb")))
            for (size_t N; (N = fread(Command, 1, sizeof Command, In)) > 0;) fwrite(Command, 1, N, Out);
        if (In) fclose(In);
        if (Out) fclose(Out);
        if (I == Count && Count < MAXBUTTONS)
        {
            memset(&Buttons[Count++], 0, sizeof *Buttons);
            snprintf(Buttons[I].Title, sizeof Buttons[I].Title, "%s", Title);
            LoadIcons(&Buttons[I]);
        }
        if (I < Count) snprintf(Buttons[I].Link, sizeof Buttons[I].Link, "%s", Pinned);
    }
    else
    {
        if (I < Count && Buttons[I].Running) Buttons[I].Link[0] = 0;
        else if (I < Count)
        {
            free(Buttons[I].Icon.Pixels), free(Buttons[I].Badge.Pixels);
            memmove(&Buttons[I], &Buttons[I + 1], (Count - I - 1) * sizeof *Buttons);
            Count--;
            if (Hot >= Count) Hot = -1;
            if (Popup >= Count) Popup = -1;
        }
        unlink(Pinned);
    }
}

static void PinRequests(void)
{
    Atom Type;
    int Format;
    unsigned long N, After;
    unsigned char *Data = NULL;
    XGetWindowProperty(D, Server, A("TaskbarDock::PinRequests"), 0, 1 << 20, True, AnyPropertyType, &Type, &Format, &N, &After, &Data);
    for (char *L = (char *)Data, *Next; L && *L; L = Next)
    {
        Next = L + strcspn(L, "\n");
        if (*Next) *Next++ = 0;
        if (*L == 'P' || *L == 'U') Pin(*L == 'P', L + 1);
    }
    if (!Data) return;
    XFree(Data);
    WriteButtons();
    Changed(CONTENTS);
}

/* Writes the [IconColors] the program reads for a button's badge: its icon's average colour, a
   lighter and a darker one, and black or white text to go on it. */
static void WriteColors(BUTTON *B)
{
    uint64_t Sum[4] = { 0 };
    uint32_t C = Colour(B->Title);
    for (int I = 0; B->Icon.Pixels && I < B->Icon.W * B->Icon.H; I++)
        for (int K = 0; K < 4; K++) Sum[K] += K < 3 ? (B->Icon.Pixels[I] >> 8 * K & 255) * (B->Icon.Pixels[I] >> 24) : B->Icon.Pixels[I] >> 24;
    if (Sum[3]) C = 0xFF000000 | (uint32_t)(Sum[2] / Sum[3]) << 16 | (uint32_t)(Sum[1] / Sum[3]) << 8 | (uint32_t)(Sum[0] / Sum[3]);
    int R = C >> 16 & 255, G = C >> 8 & 255, Bl = C & 255;
    uint32_t Light = 0xFF000000 | (R + 255) / 2 << 16 | (G + 255) / 2 << 8 | (Bl + 255) / 2;
    uint32_t Dark = 0xFF000000 | R * 3 / 5 << 16 | G * 3 / 5 << 8 | Bl * 3 / 5;
    uint32_t Text = R * 299 + G * 587 + Bl * 114 > 150000 ? 0xFF000000 : 0xFFFFFFFF;
    char Path[4096];
    DataFile(Path, "TaskbarPinnedAppSettings", B->Title, ".ini");
    MakeParents(Path);
    FILE *F = fopen(Path, "w");
    if (F) fprintf(F, "[IconColors]\nPrimary=%d\nText=%d\nLight=%d\nDark=%d\n", (int32_t)C, (int32_t)Text, (int32_t)Light, (int32_t)Dark);
    if (F) fclose(F);
}

/* A posted or sent message to one of the taskbar's windows; returns the answer. */
static long Handle(Window To, long M, long WParam, long LParam)
{
    BUTTON *B;
    if (M == Msg[UICREATED] && To == Server)
    {
        int I = 0;
        while (I < ClientCount && Clients[I] != (Window)WParam) I++;
        if (I < ClientCount) Clients[I] = Clients[--ClientCount];
        if (LParam && WParam && ClientCount < 16) Clients[ClientCount++] = WParam;
        if (LParam && WParam) Post(WParam, Msg[CREATED], Server, WParam);
        return 1;
    }
    if (M == RestartMsg && To == Signal)
    {
        Restart = 1;
        return 48104;
    }
    if (M == Msg[FORCECONTENTS]) Publish();
    else if (M == Msg[ICONCHANGED])
    {
        for (int I = 0; I < Count; I++)
            if (TitleHash(Buttons[I].Title) == (uint32_t)WParam) LoadIcons(&Buttons[I]);
        Paint();
    }
    else if (M == Msg[ICONCOLOR] && (B = ByToken(WParam))) WriteColors(B);
    else if (M == Msg[JUMPLISTDISABLE] && (B = ByToken(WParam))) B->OwnJumpList = LParam != 0;
    else if (M == Msg[NUBENABLED] && (B = ByToken(WParam)))
    {
        B->Nub = LParam != 0;
        Paint();
    }
    else if (M == Msg[BLOCKPAINTING]) BlockUntil = Now() + LParam;
    else if (M == Msg[AEROPEEKOFFSET]) XChangeProperty(D, Server, A("TaskbarDock::AeroPeekOffset"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&WParam, 1);
    else if (M == 0x7B && To == List) ShowJumpList(((short)(LParam & 0xFFFF) - START) / SLOT);
    else return M == Msg[NUBMODE] || M == Msg[NUBOPACITY] || M == Msg[FORCEPOSITIONS];
    return M != 0x7B;
}

/* The pointer over the Show desktop strip at the bar's far end, or not. */
static void SetPeek(int Over)
{
    if (Over == Peek) return;
    Peek = Over;
    PeekSince = Now();
    Changed(PEEKMOUSEOVER);
}

static int ButtonAt(int X)
{
    int I = X >= START ? (X - START) / SLOT : -1;
    return I < Count ? I : -1;
}

static void Event(XEvent *E)
{
    int Bit = E->type == ButtonPress || E->type == ButtonRelease ? (E->xbutton.button == 1 ? 1 : E->xbutton.button == 3 ? 2 : E->xbutton.button == 2 ? 16 : 0) : 0;
    if (E->type == Expose && E->xexpose.count == 0) E->xexpose.window == Tray ? Paint() : PaintLabels(E->xexpose.window);
    else if (E->type == EnterNotify && E->xcrossing.window == Tray && !Mouseover)
    {
        Mouseover = 1;
        EnterAt = Now();
        Changed(MOUSEOVER);
        SetPeek(E->xcrossing.x >= Width - PEEK);
    }
    else if (E->type == LeaveNotify && E->xcrossing.window == Tray && E->xcrossing.detail != NotifyInferior)
    {
        Mouseover = Hovered = 0;
        LeaveAt = Now();
        SetHot(-1);
        Changed(MOUSEOVER);
        SetPeek(0);
    }
    else if (E->type == LeaveNotify && E->xcrossing.window == Jump) HideJumpList();
    else if (E->type == MotionNotify)
    {
        if (!(Pressed & 1)) SetHot(ButtonAt(E->xmotion.x));
        SetPeek(E->xmotion.x >= Width - PEEK);
        PointerX = E->xmotion.x;
        if ((Pressed & 1) && !Dragging && abs(PointerX - PressX) > 4)
        {
            Dragging = 1;
            Changed(DRAGGING);
            Notify(BLOCKING);
        }
        if (Dragging) Changed(CONTENTS);
    }
    else if (E->type == ButtonPress && E->xbutton.window == Tray && Bit)
    {
        Pressed |= Bit;
        PressX = E->xbutton.x;
        HideJumpList();
        Changed(PRESSED);
    }
    else if (E->type == ButtonRelease && E->xbutton.window == Tray && Bit)
    {
        Pressed &= ~Bit;
        if (Bit == 1 && Dragging)
        {
            Dragging = 0;
            Changed(DRAGGING);
            Changed(CONTENTS);
        }
        Changed(PRESSED);
        if (Bit == 1) SetHot(ButtonAt(E->xbutton.x));
        if (Bit == 2) ShowJumpList(ButtonAt(E->xbutton.x));
    }
    else if (E->type == ButtonRelease && E->xbutton.window == Jump)
    {
        RunTask((E->xbutton.y - 4) / TASK);
        HideJumpList();
    }
    else if (E->type == PropertyNotify && E->xproperty.window == Server && E->xproperty.atom == A("TaskbarDock::PinRequests") && E->xproperty.state == PropertyNewValue)
        PinRequests();
    else if (E->type == ClientMessage && E->xclient.message_type == A("_NET_SYSTEM_TRAY_OPCODE") && E->xclient.data.l[1] == 0)
        Dock(E->xclient.data.l[2]);
    else if (E->type == DestroyNotify) Undock(E->xdestroywindow.window);
    else if (E->type == ConfigureNotify) PlaceIcons();
    else if (E->type == ReparentNotify && E->xreparent.parent != Tray) Undock(E->xreparent.window);
    else if (E->type == ClientMessage && E->xclient.message_type == A("_SWF_PostMessageAtom"))
        Handle(E->xclient.window, E->xclient.data.l[1], E->xclient.data.l[2], E->xclient.data.l[3]);
    else if (E->type == ClientMessage && E->xclient.message_type == A("_STANDIN_SENDMESSAGE"))
    {
        long Result = Handle(E->xclient.window, E->xclient.data.l[0], E->xclient.data.l[1], E->xclient.data.l[2]);
        Window Reply = E->xclient.data.l[3];
        XEvent R = { .xclient = { .type = ClientMessage, .window = Reply, .message_type = A("_STANDIN_REPLY"), .format = 32 } };
        R.xclient.data.l[0] = E->xclient.data.l[4];
        R.xclient.data.l[1] = Result;
        XSendEvent(D, Reply, False, 0, &R);
    }
}

/* Timers: the buttons file, hovering (0.5 s on the taskbar), the popup of a pinned button (fades in
   after 0.4 s over it; fades out 0.5 s after the pointer left the taskbar for the bare desktop), the
   end of blocked painting and the desktop peek (fades in after 0.5 s over Show desktop, out off it). */
static void Tick(void)
{
    struct stat St;
    long T = Now();
    if (T - Checked > 500)
    {
        Checked = T;
        if (stat(File, &St) == 0 && (St.st_mtim.tv_sec != FileStat.st_mtim.tv_sec || St.st_mtim.tv_nsec != FileStat.st_mtim.tv_nsec || St.st_size != FileStat.st_size))
        {
            int Was = Top;
            ReadButtons();
            Changed(CONTENTS);
            if (Top != Was) Notify(BOUNDS);
        }
    }
    if (Mouseover && !Hovered && T - EnterAt > 500)
    {
        Hovered = 1;
        Changed(MOUSEOVER);
    }
    if (Hot >= 0 && Popup != Hot && Buttons[Hot].Link[0] && T - HotSince > 400) SetPopup(Hot);
    if (Popup >= 0 && Shown != Target)
    {
        Shown += Shown < Target ? 51 : -51;
        if (Shown == 0) Popup = -1;
        Publish();
        Notify(POPUP);
        Notify(POPUPINFO);
    }
    if (Popup >= 0 && !Mouseover && T - LeaveAt > 500)
    {
        Window R, Child = None;
        int X, Y, Wx, Wy;
        unsigned Mask;
        XQueryPointer(D, Root, &R, &Child, &X, &Y, &Wx, &Wy, &Mask);
        if (Child == None) SetPopup(-1);
        else LeaveAt = T;
    }
    int Peeked = Peek && T - PeekSince > 500;
    if (PeekShown != (Peeked ? 255 : 0))
    {
        PeekShown += Peeked ? 51 : -51;
        Publish();
        Notify(PEEKOPACITY);
    }
    if (PaintLater && T >= BlockUntil) Paint();
}

static Window Make(Window Parent, int X, int Y, int W, int H, int Output, const char *Class, const char *Title, int Override, long Events)
{
    XSetWindowAttributes Attributes = { .override_redirect = Override, .event_mask = Events, .background_pixel = 0x1E2430 };
    Window Wnd = XCreateWindow(D, Parent, X, Y, W, H, 0, Output ? CopyFromParent : 0, Output ? InputOutput : InputOnly, CopyFromParent, CWOverrideRedirect | CWEventMask | (Output ? CWBackPixel : 0), &Attributes);
    XClassHint Hint = { (char *)Class, (char *)Class };
    long Pid = getpid(), One = 1;
    XSetClassHint(D, Wnd, &Hint);
    XStoreName(D, Wnd, Title);
    XChangeProperty(D, Wnd, A("_NET_WM_NAME"), A("UTF8_STRING"), 8, PropModeReplace, (const unsigned char *)Title, strlen(Title));
    XChangeProperty(D, Wnd, A("_NET_WM_PID"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&Pid, 1);
    XChangeProperty(D, Wnd, A("_STANDIN_REPLIES"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&One, 1);
    return Wnd;
}

int main(int Argc, char **Argv)
{
    if (Argc != 2)
    {
        fprintf(stderr, "usage: %s BUTTONS-FILE\n", Argv[0]);
        return 2;
    }
    File = Argv[1];
    setlocale(LC_CTYPE, "C.UTF-8");
    signal(SIGCHLD, SIG_IGN);
    if (!(D = XOpenDisplay(NULL)))
    {
        fprintf(stderr, "explorer: cannot open the X display\n");
        return 1;
    }
    XSetErrorHandler(Ignore);
    Root = DefaultRootWindow(D);
    Width = DisplayWidth(D, DefaultScreen(D));
    for (int I = 0; I < MESSAGES; I++)
    {
        char Name[128];
        snprintf(Name, sizeof Name, "TaskbarDock::%s", Names[I]);
        Msg[I] = Registered(Name);
    }
    RestartMsg = Registered("TaskbarDock.Installation::SignalExplorerRestart");
    Tray = Make(Root, 0, Top, Width, BAR, 1, "Shell_TrayWnd", "", 1, ExposureMask | ButtonPressMask | ButtonReleaseMask | PointerMotionMask | EnterWindowMask | LeaveWindowMask | SubstructureNotifyMask);
    Window Rebar = Make(Tray, START, 0, Width - START, BAR, 0, "ReBarWindow32", "", 0, 0);
    Window TaskSwitcher = Make(Rebar, 0, 0, Width - START, BAR, 0, "MSTaskSwWClass", "", 0, 0);
    List = Make(TaskSwitcher, 0, 0, Width - START, BAR, 0, "MSTaskListWClass", "", 0, 0);
    Start = Make(Root, 0, Top, START, BAR, 1, "Button", "Start", 1, ExposureMask);
    Server = Make(Root, 0, 0, 1, 1, 0, "TaskbarDockServer", "", 0, PropertyChangeMask);
    Thumbnails = Make(Root, 0, 0, 1, 1, 0, "TaskListThumbnailWnd", "", 0, 0);
    Jump = Make(Root, 0, 0, 220, TASK, 1, "JumpList", "", 1, ExposureMask | ButtonReleaseMask | LeaveWindowMask);
    Signal = Make(Root, 0, 0, 1, 1, 0, "ExplorerRestart", "", 0, 0);
    long One = 1;
    XChangeProperty(D, Signal, A("TaskbarDock::ExplorerRestart::SignalWindow"), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&One, 1);
    XMapWindow(D, List);
    XMapWindow(D, TaskSwitcher);
    XMapWindow(D, Rebar);
    XMapWindow(D, Tray);
    XMapRaised(D, Start);
    Canvas = XCreateImage(D, DefaultVisual(D, DefaultScreen(D)), 24, ZPixmap, 0, malloc((size_t)Width * BAR * 4), Width, BAR, 32, 0);
    Letters = XLoadQueryFont(D, "fixed");
    ReadButtons();
    Publish();
    XSetSelectionOwner(D, A("_NET_SYSTEM_TRAY_S0"), Tray, CurrentTime);
    XEvent Manager = { .xclient = { .type = ClientMessage, .window = Root, .message_type = A("MANAGER"), .format = 32, .data.l = { CurrentTime, A("_NET_SYSTEM_TRAY_S0"), Tray } } };
    XSendEvent(D, Root, False, StructureNotifyMask, &Manager);
    Broadcast(Msg[CREATED], Server, 0);
    for (;;)
    {
        while (XPending(D))
        {
            XEvent E;
            XNextEvent(D, &E);
            Event(&E);
        }
        Tick();
        XFlush(D);
        /* After the signal's reply has gone out the windows go, and a new process takes over. The
           connection is held a moment longer, so that its windows get other handles, as a new
           Explorer's do. */
        if (Restart)
        {
            Window Own[] = { Tray, Start, Server, Thumbnails, Jump, Signal };
            for (size_t I = 0; I < sizeof Own / sizeof *Own; I++) XDestroyWindow(D, Own[I]);
            XSync(D, False);
            if (fork() == 0) execv("/proc/self/exe", Argv);
            sleep(1);
            return 0;
        }
        struct pollfd P = { ConnectionNumber(D), POLLIN, 0 };
        poll(&P, 1, 50);
    }
}
