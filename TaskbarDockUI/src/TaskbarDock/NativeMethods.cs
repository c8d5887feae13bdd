/*
 * Routes shell, icon, PIDL, drag-data and crash-handling calls to native helper libraries,
 * choosing the 64-bit or 32-bit build on every call by asking Utils.Is64BitMode. Each public
 * method of the outer class forwards its arguments unchanged to the same-named import in the
 * nested x64 or x86 class. Those two classes differ only in the library file names they bind to.
 * Because DllImport binds lazily on first call, only the library of the chosen bitness is loaded
 * when a wrapper runs. Results, ref outputs and StringBuilder buffers come straight back from
 * native code, and GetDataObject alone catches exceptions, returning null instead.
 */
using System;
using System.Text;
using RenvaVex.Common;
using static RenvaVex.Common.Win32;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace TaskbarDock
{
    public static class NativeMethods
    {
        /// <summary>
        /// Asks the loader library of the current bitness for a Recycle Bin jump list, passing
        /// ModuleToExecuteTasks as a UTF-16 string and returning the native result as is; a library
        /// that cannot be loaded surfaces as an exception, since nothing here catches it.
        /// </summary>
        public static bool CreateRecycleBinJumpList(string ModuleToExecuteTasks)
        {
            bool ret = false;
            if (Utils.Is64BitMode())
                ret = TaskbarDock.NativeMethods.x64.CreateRecycleBinJumpList(ModuleToExecuteTasks);
            else
                ret = TaskbarDock.NativeMethods.x86.CreateRecycleBinJumpList(ModuleToExecuteTasks);
            return ret;
        }

        public static string GetWindowProcessPath(IntPtr hwnd)
        {
            // The capacity sets the size of the buffer the marshaler hands to the native function,
            // so no more than 260 characters of path can come back through it.
            StringBuilder builder = new StringBuilder(260);
            if (Utils.Is64BitMode())
                NativeMethods.x64.GetWindowProcessPath(hwnd, builder);
            else
                NativeMethods.x86.GetWindowProcessPath(hwnd, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Forwards Filename, the owner window Parent, the screen offset and the Params flag word
        /// unchanged; nothing is returned, so the native side alone reports or ignores failures.
        /// </summary>
        public static void DoShellContextMenu(string Filename, IntPtr Parent, RenvaVex.Common.Win32.Point Offset, uint Params)
        {
            if (Utils.Is64BitMode())
                NativeMethods.x64.DoShellContextMenu(Filename, Parent, Offset, Params);
            else
                NativeMethods.x86.DoShellContextMenu(Filename, Parent, Offset, Params);
        }

        /// <summary>
        /// Always passes true for the IsUI flag. If the native side keeps the callback to invoke
        /// later, the caller must keep the delegate referenced for as long as handling is
        /// installed, or the garbage collector may reclaim it and leave native code holding a
        /// dangling function pointer.
        /// </summary>
        public static void InstallNativeCrashHandling(RenvaVex.Common.Win32.UnhandledExceptionFilter Callback)
        {
            if (Utils.Is64BitMode())
                NativeMethods.x64.InstallCrashHandling(true, Callback);
            else
                NativeMethods.x86.InstallCrashHandling(true, Callback);
        }

        /// <summary>
        /// Returns the COM data object the native library builds for Path, marshaled to the caller
        /// as a runtime callable wrapper implementing IDataObject.
        /// </summary>
        public static System.Runtime.InteropServices.ComTypes.IDataObject GetDataObject(string Path)
        {
            try
            {
                if (Utils.Is64BitMode())
                    return NativeMethods.x64.GetDataObject(Path);

                return NativeMethods.x86.GetDataObject(Path);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// An IntPtr PIDL is not tracked by the garbage collector, so the memory it points to is
        /// released only by explicit calls such as this one.
        /// </summary>
        public static void Pidl_Free(IntPtr Pidl)
        {
            if (Utils.Is64BitMode())
                NativeMethods.x64.Pidl_Free(Pidl);
            else
                NativeMethods.x86.Pidl_Free(Pidl);
        }

        public static int Pidl_GetSize(IntPtr Pidl)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Pidl_GetSize(Pidl);

            return NativeMethods.x86.Pidl_GetSize(Pidl);
        }

        /// <summary>
        /// Returns a new pointer from the native library built from the parent and child PIDLs;
        /// this wrapper neither copies nor frees either input.
        /// </summary>
        public static IntPtr Pidl_Concatenate(IntPtr PidlParent, IntPtr PidlChild)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Pidl_Concatenate(PidlParent, PidlChild);

            return NativeMethods.x86.Pidl_Concatenate(PidlParent, PidlChild);
        }

        /// <summary>
        /// Writes the title for the item given by Path and Pidl into Result and returns the native
        /// success flag; the caller must size Result beforehand, because the marshaler sizes the
        /// native buffer from its capacity.
        /// </summary>
        public static bool Shell_GetTitle(string Path, IntPtr Pidl, StringBuilder Result)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_GetTitle(Path, Pidl, Result);

            return NativeMethods.x86.Shell_GetTitle(Path, Pidl, Result);
        }

        /// <summary>
        /// The bool result is marshaled as a 4-byte Win32 BOOL, the default for bool returns, so
        /// any nonzero native value reads as true.
        /// </summary>
        public static bool Shell_CheckExists(string Path, IntPtr Pidl)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_CheckExists(Path, Pidl);

            return NativeMethods.x86.Shell_CheckExists(Path, Pidl);
        }

        /// <summary>
        /// Passes the path, arguments, working folder and PIDL to native code and returns its
        /// success flag as is.
        /// </summary>
        public static bool Shell_Execute(string Path, string Arguments, string WorkingPath, IntPtr Pidl)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_Execute(Path, Arguments, WorkingPath, Pidl);

            return NativeMethods.x86.Shell_Execute(Path, Arguments, WorkingPath, Pidl);
        }

        /// <summary>
        /// Fills two caller-supplied buffers, one for the URL and one for a model ID; each
        /// StringBuilder's capacity limits how much the native side can write into it.
        /// </summary>
        public static bool Shell_GetUrlPath(string Path, StringBuilder UrlOut, StringBuilder ModelIDOut)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_GetUrlPath(Path, UrlOut, ModelIDOut);

            return NativeMethods.x86.Shell_GetUrlPath(Path, UrlOut, ModelIDOut);
        }

        /// <summary>
        /// Passes both strings to native code as UTF-16 and returns its success flag.
        /// </summary>
        public static bool Shell_SetLinkModelID(string LinkPath, string ModelID)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_SetLinkModelID(LinkPath, ModelID);

            return NativeMethods.x86.Shell_SetLinkModelID(LinkPath, ModelID);
        }

        /// <summary>
        /// Reads a shortcut's target path, arguments, working folder and model ID into four
        /// caller-sized buffers, and gets a PIDL pointer and its size through the two ref
        /// parameters, which the marshaler passes by address so native writes reach the caller's
        /// variables.
        /// </summary>
        public static bool Shell_GetLnkPath(string Path, StringBuilder PathOut, StringBuilder ArgumentsOut, StringBuilder WorkingPathOut, StringBuilder ModelIDOut, ref IntPtr PidlOut, ref int PidlSizeOut)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_GetLnkPath(Path, PathOut, ArgumentsOut, WorkingPathOut, ModelIDOut, ref PidlOut, ref PidlSizeOut);

            return NativeMethods.x86.Shell_GetLnkPath(Path, PathOut, ArgumentsOut, WorkingPathOut, ModelIDOut, ref PidlOut, ref PidlSizeOut);
        }

        /// <summary>
        /// Fills IconPathOut with the shortcut's icon location and writes the icon index back
        /// through the ref parameter.
        /// </summary>
        public static bool Shell_GetLnkIcon(string Path, StringBuilder IconPathOut, ref int IconIndexOut)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.Shell_GetLnkIcon(Path, IconPathOut, ref IconIndexOut);

            return NativeMethods.x86.Shell_GetLnkIcon(Path, IconPathOut, ref IconIndexOut);
        }

        /// <summary>
        /// Writes the resolved form of PathIn into PathOut, whose capacity the caller must set, and
        /// returns the native success flag.
        /// </summary>
        public static bool AdvancedResolveFile(string PathIn, StringBuilder PathOut)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.AdvancedResolveFile(PathIn, PathOut);

            return NativeMethods.x86.AdvancedResolveFile(PathIn, PathOut);
        }

        /// <summary>
        /// Loads icon number Index from Path and returns, through the ref parameters, a bitmap
        /// handle, a pointer to its pixel bits, and its width and height; these are unmanaged
        /// values, so nothing in this class frees them.
        /// </summary>
        public static bool ShellGraphics_LoadIconFromFile(string Path, int Index, ref IntPtr BitmapHandle, ref IntPtr BitsOut, ref int Width, ref int Height)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.ShellGraphics_LoadIconFromFile(Path, Index, ref BitmapHandle, ref BitsOut, ref Width, ref Height);

            return NativeMethods.x86.ShellGraphics_LoadIconFromFile(Path, Index, ref BitmapHandle, ref BitsOut, ref Width, ref Height);
        }

        /// <summary>
        /// Gives the same outputs as ShellGraphics_LoadIconFromFile, but picks the icon for the
        /// item given by Path and Pidl rather than by an index.
        /// </summary>
        public static bool ShellGraphics_LoadIconOfFile(string Path, IntPtr Pidl, ref IntPtr BitmapHandle, ref IntPtr BitsOut, ref int Width, ref int Height)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.ShellGraphics_LoadIconOfFile(Path, Pidl, ref BitmapHandle, ref BitsOut, ref Width, ref Height);

            return NativeMethods.x86.ShellGraphics_LoadIconOfFile(Path, Pidl, ref BitmapHandle, ref BitsOut, ref Width, ref Height);
        }

        /// <summary>
        /// This class holds no state of its own, so any effect of this call and of
        /// ShellGraphics_SetImageSize lives in the native library.
        /// </summary>
        public static bool ShellGraphics_SetImageSizeMode(bool FindLargeImages)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.ShellGraphics_SetImageSizeMode(FindLargeImages);

            return NativeMethods.x86.ShellGraphics_SetImageSizeMode(FindLargeImages);
        }

        public static bool ShellGraphics_SetImageSize(int Size)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.ShellGraphics_SetImageSize(Size);

            return NativeMethods.x86.ShellGraphics_SetImageSize(Size);
        }

        /// <summary>
        /// Passes hbm by reference so the native side can change the caller's handle variable, and
        /// returns the native result pointer.
        /// </summary>
        public static IntPtr FreeDIB(ref IntPtr hbm)
        {
            if (Utils.Is64BitMode())
                return NativeMethods.x64.FreeDIB(ref hbm);
            return NativeMethods.x86.FreeDIB(ref hbm);
        }

        /// <summary>
        /// Imports bound to the 64-bit libraries. ExactSpelling makes the runtime look up each
        /// export by its exact name without trying A- or W-suffixed variants, and CharSet.Unicode
        /// marshals strings and StringBuilders as UTF-16.
        /// </summary>
        internal static class x64
        {
            /// <summary>
            /// The jump-list export comes from the loader library, crash handling from the
            /// shell-integration library, and every other import from the utils library.
            /// </summary>
            [DllImport("TaskbarDockLoader64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateRecycleBinJumpList(string ModuleToExecuteTasks);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern System.Runtime.InteropServices.ComTypes.IDataObject GetDataObject(string Path);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern void DoShellContextMenu(string Filename, IntPtr Parent, RenvaVex.Common.Win32.Point Offset, uint Params);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern void GetWindowProcessPath(IntPtr hwnd, StringBuilder Output);

            [DllImport("TaskbarDockShellIntegration64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern void InstallCrashHandling(bool IsUI, RenvaVex.Common.Win32.UnhandledExceptionFilter Callback);

            /// <summary>
            /// The PIDL imports omit CharSet because they take no string parameters.
            /// </summary>
            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true)]
            public static extern void Pidl_Free(IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true)]
            public static extern int Pidl_GetSize(IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true)]
            public static extern IntPtr Pidl_Concatenate(IntPtr PidlParent, IntPtr PidlChild);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetTitle(string Path, IntPtr Pidl, StringBuilder Result);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_CheckExists(string Path, IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_Execute(string Path, string Arguments, string WorkingPath, IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_SetLinkModelID(string LinkPath, string ModelID);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetUrlPath(string Path, StringBuilder UrlOut, StringBuilder ModelIDOut);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetLnkPath(string Path, StringBuilder PathOut, StringBuilder ArgumentsOut, StringBuilder WorkingPathOut, StringBuilder ModelIDOut, ref IntPtr PidlOut, ref int PidlSizeOut);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetLnkIcon(string Path, StringBuilder IconPathOut, ref int IconIndexOut);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool AdvancedResolveFile(string PathIn, StringBuilder PathOut);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_LoadIconFromFile(string Path, int Index, ref IntPtr BitmapHandle, ref IntPtr BitsOut, ref int Width, ref int Height);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_LoadIconOfFile(string Path, IntPtr Pidl, ref IntPtr BitmapHandle, ref IntPtr BitsOut, ref int Width, ref int Height);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_SetImageSizeMode(bool FindLargeImages);

            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_SetImageSize(int Size);

            /// <summary>
            /// SetLastError lets the caller read the native error code with
            /// Marshal.GetLastWin32Error right after this call; no other import here requests it.
            /// </summary>
            [DllImport("TaskbarDockUtilsNative64.dll", ExactSpelling = true, SetLastError = true)]
            public static extern IntPtr FreeDIB(ref IntPtr hbm);
        }

        /// <summary>
        /// Mirrors x64 but binds to the 32-bit libraries; every signature must match its x64 twin,
        /// because each wrapper calls both with the same arguments.
        /// </summary>
        internal static class x86
        {
            [DllImport("TaskbarDockLoader32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateRecycleBinJumpList(string ModuleToExecuteTasks);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern System.Runtime.InteropServices.ComTypes.IDataObject GetDataObject(string Path);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern void DoShellContextMenu(string Filename, IntPtr Parent, RenvaVex.Common.Win32.Point Offset, uint Params);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern void GetWindowProcessPath(IntPtr hwnd, StringBuilder Output);

            [DllImport("TaskbarDockShellIntegration32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern void InstallCrashHandling(bool IsUI, RenvaVex.Common.Win32.UnhandledExceptionFilter Callback);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true)]
            public static extern void Pidl_Free(IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true)]
            public static extern int Pidl_GetSize(IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true)]
            public static extern IntPtr Pidl_Concatenate(IntPtr PidlParent, IntPtr PidlChild);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetTitle(string Path, IntPtr Pidl, StringBuilder Result);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_CheckExists(string Path, IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_Execute(string Path, string Arguments, string WorkingPath, IntPtr Pidl);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_SetLinkModelID(string LinkPath, string ModelID);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetUrlPath(string Path, StringBuilder UrlOut, StringBuilder ModelIDOut);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetLnkPath(string Path, StringBuilder PathOut, StringBuilder ArgumentsOut, StringBuilder WorkingPathOut, StringBuilder ModelIDOut, ref IntPtr PidlOut, ref int PidlSizeOut);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool Shell_GetLnkIcon(string Path, StringBuilder IconPathOut, ref int IconIndexOut);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool AdvancedResolveFile(string PathIn, StringBuilder PathOut);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_LoadIconFromFile(string Path, int Index, ref IntPtr BitmapHandle, ref IntPtr BitsOut, ref int Width, ref int Height);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_LoadIconOfFile(string Path, IntPtr Pidl, ref IntPtr BitmapHandle, ref IntPtr BitsOut, ref int Width, ref int Height);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_SetImageSizeMode(bool FindLargeImages);

            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern bool ShellGraphics_SetImageSize(int Size);

            /// <summary>
            /// Keeps the same SetLastError setting as the 64-bit FreeDIB, so error reporting does
            /// not depend on bitness.
            /// </summary>
            [DllImport("TaskbarDockUtilsNative32.dll", ExactSpelling = true, SetLastError = true)]
            public static extern IntPtr FreeDIB(ref IntPtr hbm);
        }
    }
}
