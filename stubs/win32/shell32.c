/* Stand-in for shell32.dll (also loaded as Shell32): the taskbar position from the stand-in
   taskbar's window, and file-system ID lists read back to paths. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "wstr.h"
#include "x11.h"

typedef struct { uint32_t Size; intptr_t Window; uint32_t CallbackMessage, Edge; RECT Rect; intptr_t LParam; } APPBARDATA;

/* Only ABM_GETTASKBARPOS (5): the bounds and edge (ABE_LEFT 0, TOP 1, RIGHT 2, BOTTOM 3) of the
   Shell_TrayWnd window. */
intptr_t SHAppBarMessage(uint32_t Message, APPBARDATA *Data)
{
    if (Message != 5 || !XEnter()) return 0;
    Window R, P, *C = NULL, Tray = 0;
    unsigned N = 0;
    XQueryTree(Dpy, DefaultRootWindow(Dpy), &R, &P, &C, &N);
    for (unsigned I = 0; I < N && !Tray; I++)
    {
        XClassHint H;
        if (!XGetClassHint(Dpy, C[I], &H)) continue;
        if (!strcmp(H.res_class, "Shell_TrayWnd")) Tray = C[I];
        XFree(H.res_name);
        XFree(H.res_class);
    }
    if (C) XFree(C);
    XWindowAttributes A;
    int Found = Tray && XGetWindowAttributes(Dpy, Tray, &A);
    if (Found)
    {
        Data->Rect = (RECT){ A.x, A.y, A.x + A.width, A.y + A.height };
        Data->Edge = A.width >= A.height ? (A.y <= 0 ? 1 : 3) : (A.x <= 0 ? 0 : 2);
    }
    return XLeave() && Found;
}

/* Nothing groups windows by application id here. */
int SetCurrentProcessExplicitAppUserModelID(const WCHAR *AppID)
{
    return 0;
}

/* The path of a file-system ID list: the drive item ("C:\") and file entry items, each named by the
   long name in its 0xBEEF0004 extension block, else its short name. Path gets MAX_PATH bytes. */
int SHGetPathFromIDList(const uint8_t *Pidl, char *Path)
{
    int Length = 0;
    Path[0] = 0;
    for (const uint8_t *P = Pidl; P && (P[0] | P[1]); P += P[0] | P[1] << 8)
    {
        int Size = P[0] | P[1] << 8, Type = P[2] & 0x70;
        char Name[260] = "", *Long = NULL;
        if (Type == 0x10) continue;
        if (Type == 0x20 && Size >= 6) snprintf(Name, sizeof Name, "%.3s", P + 3);
        else if (Type == 0x30 && Size > 14)
        {
            snprintf(Name, sizeof Name, "%.*s", Size - 14, P + 14);
            int Ext = 14 + strlen(Name) + 1;
            Ext += Ext & 1;
            if (Ext + 8 < Size && (P[Ext + 4] | P[Ext + 5] << 8 | P[Ext + 6] << 16 | (uint32_t)P[Ext + 7] << 24) == 0xBEEF0004)
            {
                int Version = P[Ext + 2] | P[Ext + 3] << 8;
                int At = Ext + 18 + (Version >= 7 ? 18 : 0) + (Version >= 3 ? 2 : 0) + (Version >= 8 ? 4 : 0) + (Version >= 9 ? 4 : 0);
                if (At + 2 < Size && (Long = w2u((const WCHAR *)(P + At))))
                    snprintf(Name, sizeof Name, "%s", Long);
                free(Long);
            }
        }
        else return 0;
        Length += snprintf(Path + Length, 260 - Length, "%s%s", Length && Path[Length - 1] != '\\' ? "\\" : "", Name);
        if (Length >= 260) return 0;
    }
    return Path[0] != 0;
}
