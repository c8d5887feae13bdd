using System;
using RenvaVex.Common;

namespace TaskbarDock
{
    /// <summary>
    /// EnumWindows callback holder: finds the window the user last worked in, the first visible,
    /// not minimised and not always-on-top window in Z order.
    /// </summary>
    public class WindowInfo
    {
        private const uint GWL_EXSTYLE = unchecked((uint)-20);

        public IntPtr LastActiveWindow;

        public bool EnumWindow(IntPtr hwnd, IntPtr lParam)
        {
            if (!Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd)) return true;
            if ((Win32.GetWindowLong(hwnd, GWL_EXSTYLE) & Win32.WS_EX_TOPMOST) != 0) return true;
            LastActiveWindow = hwnd;
            return false;
        }
    }
}
