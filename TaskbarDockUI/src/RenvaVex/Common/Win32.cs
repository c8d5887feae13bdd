using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace RenvaVex.Common
{
    /// <summary>
    /// Windows API declarations (user32, kernel32, gdi32, shell32, shlwapi, dwmapi) and small helpers built on them.
    /// </summary>
    public static class Win32
    {
        public const int WM_USER = 0x0400;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int WM_WINDOWPOSCHANGING = 0x0046;
        public const int WM_MOUSEMOVE = 0x0200;
        public const int WM_MOUSEHOVER = 0x02A1;
        public const int WM_MOUSELEAVE = 0x02A3;

        public const int SC_CLOSE = 0xF060;
        public const int SC_MINIMIZE = 0xF020;
        public const int SC_RESTORE = 0xF120;

        public static readonly IntPtr HWND_BROADCAST = (IntPtr)0xFFFF;
        public static readonly IntPtr HWND_TOP = IntPtr.Zero;

        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOMOVE = 0x0002;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;
        public const uint SWP_NOOWNERZORDER = 0x0200;

        public const uint RDW_INVALIDATE = 0x0001;
        public const uint RDW_ERASE = 0x0004;
        public const uint RDW_ALLCHILDREN = 0x0080;

        public const uint WS_EX_TOPMOST = 0x00000008;
        public const uint WS_EX_TRANSPARENT = 0x00000020;
        public const uint WS_EX_TOOLWINDOW = 0x00000080;
        public const uint WS_EX_LAYERED = 0x00080000;
        public const uint WS_EX_NOACTIVATE = 0x08000000;

        public const uint MB_TOPMOST = 0x00040000;
        public const uint MB_SETFOREGROUND = 0x00010000;

        public const int SW_SHOWNOACTIVATE = 4;
        public const uint GA_ROOT = 2;

        public const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000;
        public const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;

        public const int DWMWA_NCRENDERING_POLICY = 2;
        public const int DWMWA_EXCLUDED_FROM_PEEK = 12;

        public const int DI_NORMAL = 0x0003;
        public const int CAPTUREBLT = 0x40000000;

        const uint SMTO_ABORTIFHUNG = 0x0002;
        const uint SendMessageTimeoutMilliseconds = 2000;
        const uint LOAD_LIBRARY_AS_DATAFILE = 0x00000002;
        const uint MONITOR_DEFAULTTONEAREST = 0x00000002;
        const int LOGPIXELSX = 88;

        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        public delegate int UnhandledExceptionFilter(IntPtr pExceptionInfo);

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public Rect(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }

            public Rectangle ToRect()
            {
                return Rectangle.FromLTRB(left, top, right, bottom);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int x;
            public int y;

            public Point(int x, int y)
            {
                this.x = x;
                this.y = y;
            }

            public Point(System.Drawing.Point p)
            {
                x = p.X;
                y = p.Y;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public Rect rc;
            public IntPtr lParam;
        }

        public enum ABMsg
        {
            ABM_GETTASKBARPOS = 5
        }

        public enum AppBarMessages
        {
            GetTaskbarPos = 5
        }

        public enum AppBarEdge
        {
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS
        {
            public IntPtr hwnd;
            public IntPtr HWNDAfterInsert;
            public int x;
            public int y;
            public int cx;
            public int cy;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT_WSTRING
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        /// <summary>
        /// DIBSECTION with its BITMAP and BITMAPINFOHEADER members laid out inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DIBSECTION
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public ushort bmPlanes;
            public ushort bmBitsPixel;
            public IntPtr bmBits;
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public uint[] dsBitfields;
            public IntPtr dshSection;
            public uint dsOffset;
        }

        /// <summary>
        /// Shell ID list array header; aoffset holds the parent folder's offset and the first item's.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CIDA
        {
            public uint cidl;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public uint[] aoffset;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO
        {
            public int cbSize;
            public Rect rcMonitor;
            public Rect rcWork;
            public uint dwFlags;
        }

        [ComImport]
        [Guid("56FDF342-FD6D-11d0-958A-006097C9A090")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface ITaskbarList
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
        }

        // user32

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow_NoName(string lpClassName, IntPtr lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindowEx_NoName(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, IntPtr lpszWindow);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        /// <summary>
        /// Sends the message, giving up if the window hangs or does not answer in time; returns 0 then.
        /// </summary>
        public static IntPtr SendMessageTimeout(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam)
        {
            IntPtr Result;
            if (SendMessageTimeout(hWnd, Msg, wParam, lParam, SMTO_ABORTIFHUNG, SendMessageTimeoutMilliseconds, out Result) == IntPtr.Zero)
                return IntPtr.Zero;
            return Result;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, int uCmd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref int lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetWindowLong(IntPtr hWnd, uint nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint SetWindowLong(IntPtr hWnd, uint nIndex, uint dwNewLong);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetProp(IntPtr hWnd, string lpString);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref Rect lpRect);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(ref Point lpPoint);

        [DllImport("user32.dll")]
        public static extern bool ScreenToClient(IntPtr hWnd, ref Point lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(Point Point);

        [DllImport("user32.dll")]
        public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr DefWindowProc(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SystemParametersInfo(uint uiAction, int uiParam, ref uint pvParam, int fWinIni);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SystemParametersInfo(uint uiAction, int uiParam, IntPtr pvParam, int fWinIni);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowTextLength(IntPtr hWnd);

        public static string GetWindowText(IntPtr hWnd)
        {
            StringBuilder Text = new StringBuilder(GetWindowTextLength(hWnd) + 1);
            GetWindowText(hWnd, Text, Text.Capacity);
            return Text.ToString();
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Reads a string resource from the module at ModulePath, loaded as a data file.
        /// </summary>
        public static string LoadString(string ModulePath, uint ResourceID)
        {
            IntPtr Module = LoadLibraryEx(ModulePath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            StringBuilder Text = new StringBuilder(1024);
            LoadString(Module, ResourceID, Text, Text.Capacity);
            FreeLibrary(Module);
            return Text.ToString();
        }

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vKey);

        public static bool IsKeyDown(Keys Key)
        {
            return IsKeyDown((int)Key);
        }

        public static bool IsKeyDown(int VirtualKey)
        {
            return (GetAsyncKeyState(VirtualKey) & 0x8000) != 0;
        }

        /// <summary>
        /// Packs LoWord and HiWord into one message parameter, as MAKELPARAM does.
        /// </summary>
        public static IntPtr MakeWParam(int LoWord, int HiWord)
        {
            return (IntPtr)((HiWord << 16) | (LoWord & 0xFFFF));
        }

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(Point pt, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Returns the monitor that contains the point, or the nearest one.
        /// </summary>
        public static IntPtr ScreenFromPoint(int x, int y)
        {
            return MonitorFromPoint(new Point(x, y), MONITOR_DEFAULTTONEAREST);
        }

        public static Rectangle GetScreenBounds(IntPtr hMonitor)
        {
            MONITORINFO Info = new MONITORINFO();
            Info.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            GetMonitorInfo(hMonitor, ref Info);
            return Info.rcMonitor.ToRect();
        }

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Horizontal DPI of the screen.
        /// </summary>
        public static int GetDPI()
        {
            IntPtr ScreenDc = GetDC(IntPtr.Zero);
            int DPI = GetDeviceCaps(ScreenDc, LOGPIXELSX);
            ReleaseDC(IntPtr.Zero, ScreenDc);
            return DPI;
        }

        [DllImport("user32.dll")]
        public static extern void DisableProcessWindowsGhosting();

        [DllImport("user32.dll")]
        public static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon, int cxWidth, int cyWidth, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);

        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        /// <summary>
        /// Size of the icon's colour bitmap, or half the mask height for a monochrome icon.
        /// </summary>
        public static Size GetIconSize(IntPtr hIcon)
        {
            ICONINFO Info;
            if (!GetIconInfo(hIcon, out Info)) return Size.Empty;
            DIBSECTION Dib;
            GetObject(Info.hbmColor != IntPtr.Zero ? Info.hbmColor : Info.hbmMask, Marshal.SizeOf(typeof(DIBSECTION)), out Dib);
            DeleteObject(Info.hbmColor);
            DeleteObject(Info.hbmMask);
            return new Size(Dib.bmWidth, Info.hbmColor != IntPtr.Zero ? Dib.bmHeight : Dib.bmHeight / 2);
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        // kernel32

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern ushort GlobalAddAtom(string lpString);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern ushort GlobalFindAtom(string lpString);

        [DllImport("kernel32.dll")]
        public static extern ushort GlobalDeleteAtom(ushort nAtom);

        /// <summary>
        /// Deletes the global atom until no atom of that name is left.
        /// </summary>
        public static void GlobalKillAtom(string lpString)
        {
            ushort Atom;
            while ((Atom = GlobalFindAtom(lpString)) != 0) GlobalDeleteAtom(Atom);
        }

        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);

        /// <summary>
        /// Trims the working set of this process.
        /// </summary>
        public static void ResetWorkingSet()
        {
            SetProcessWorkingSetSize(GetCurrentProcess(), (IntPtr)(-1), (IntPtr)(-1));
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr SetUnhandledExceptionFilter(UnhandledExceptionFilter lpTopLevelExceptionFilter);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "WritePrivateProfileString")]
        static extern bool WritePrivateProfileStringNative(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Reads an integer from the ini file; the file path comes first.
        /// </summary>
        public static int GetPrivateProfileInt(string FileName, string Section, string Key, int Default)
        {
            return GetPrivateProfileInt(Section, Key, Default, FileName);
        }

        /// <summary>
        /// Reads a string from the ini file; the file path comes first.
        /// </summary>
        public static string GetPrivateProfileString(string FileName, string Section, string Key, string Default)
        {
            StringBuilder Value = new StringBuilder(1024);
            GetPrivateProfileString(Section, Key, Default, Value, (uint)Value.Capacity, FileName);
            return Value.ToString();
        }

        /// <summary>
        /// Writes a string to the ini file; the file path comes first.
        /// </summary>
        public static bool WritePrivateProfileString(string FileName, string Section, string Key, string Value)
        {
            return WritePrivateProfileStringNative(Section, Key, Value, FileName);
        }

        // gdi32

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetObject(IntPtr hgdiobj, int cbBuffer, out DIBSECTION lpvObject);

        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        // shell32, shlwapi, dwmapi

        [DllImport("shell32.dll")]
        public static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, uint cchOutBuf, IntPtr ppvReserved);

        /// <summary>
        /// Resolves an indirect string such as "@shell32.dll,-21769"; empty when it cannot be resolved.
        /// </summary>
        public static string SHLoadIndirectString(string pszSource)
        {
            StringBuilder Text = new StringBuilder(1024);
            SHLoadIndirectString(pszSource, Text, (uint)Text.Capacity, IntPtr.Zero);
            return Text.ToString();
        }

        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Creates the shell's TaskbarList object and initialises it.
        /// </summary>
        public static ITaskbarList GetITaskbarList()
        {
            ITaskbarList TaskbarList = (ITaskbarList)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
            TaskbarList.HrInit();
            return TaskbarList;
        }
    }
}
