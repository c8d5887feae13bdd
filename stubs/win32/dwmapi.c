/* Stand-in for dwmapi.dll: composition is on when an X compositing manager owns _NET_WM_CM_S<n>;
   blur and window attributes are left to that manager. */
#include <stdio.h>
#include "x11.h"

static int Composited(void)
{
    char Name[32];
    if (!XEnter()) return 0;
    snprintf(Name, sizeof Name, "_NET_WM_CM_S%d", DefaultScreen(Dpy));
    int On = XGetSelectionOwner(Dpy, XA(Name)) != None;
    XLeave();
    return On;
}

int DwmIsCompositionEnabled(int *Enabled)
{
    *Enabled = Composited();
    return 0;
}

/* DWM_E_COMPOSITIONDISABLED without a compositor. */
int DwmEnableBlurBehindWindow(intptr_t Window, const void *BlurBehind)
{
    return Composited() ? 0 : (int)0x80263001;
}

int DwmSetWindowAttribute(intptr_t Window, int Attribute, const int *Value, int Size)
{
    return 0;
}
