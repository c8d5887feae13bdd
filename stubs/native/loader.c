/* Stand-in for TaskbarDockLoader32/64.dll: the Recycle Bin button's jump list. It is written where
   the stand-in taskbar shows it, the TaskbarDock::RecycleBinJumpList property of its Shell_TrayWnd
   window: one task a line, title TAB program TAB arguments. The one task, opening the Recycle Bin
   with the given module and no arguments, is the stand-in's own choice. */
#define _GNU_SOURCE
#include <stdio.h>
#include <string.h>
#include "wstr.h"
#include "x11.h"

intptr_t FindWindow(const WCHAR *ClassName, const WCHAR *WindowName);

int CreateRecycleBinJumpList(const WCHAR *ModuleToExecuteTasks)
{
    Window Tray = FindWindow((const WCHAR *)u"Shell_TrayWnd", NULL);
    char *Module = w2u(ModuleToExecuteTasks), *Tasks = NULL;
    int Ok = 0;
    if (Tray && Module && XEnter())
    {
        asprintf(&Tasks, "Open Recycle Bin\t%s\t\n", Module);
        XChangeProperty(Dpy, Tray, XA("TaskbarDock::RecycleBinJumpList"), XA("UTF8_STRING"), 8, PropModeReplace, (unsigned char *)Tasks, strlen(Tasks));
        Ok = XLeave();
    }
    free(Module);
    free(Tasks);
    return Ok;
}
