/*
 * Finds or starts a helper window that restarts Explorer and returns its handle, or zero on
 * failure. It needs a window of class "TaskbarDockServer"; without one the result is zero. It
 * searches top-level windows for one carrying the signal property. If none is found, it asks the
 * server to run rundll32 on a DLL matching this process's bitness, then polls for the window. Any
 * window found is then sent the restart signal.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using RenvaVex.Common;
using TaskbarDockUI.Services.Installer;

namespace TaskbarDockUI.Services.Installer
{
    public class ExplorerRestarter
    {
        /// <summary>
        /// A pointer size of 8 bytes means the process runs as 64-bit, so the 64-bit DLL is picked
        /// to match.
        /// </summary>
        private static bool Is64BitMode()
        {
            return Marshal.SizeOf(typeof(IntPtr)) == 8;
        }
        public static IntPtr LoadExplorerRestarter(string HomeDirectory)
        {
            IntPtr ExplorerRestartWorker = IntPtr.Zero;
            IntPtr _MarshalWindow = RenvaVex.Common.Win32.FindWindow_NoName("TaskbarDockServer", IntPtr.Zero);
            if (_MarshalWindow != IntPtr.Zero)
            {
                RenvaVex.Common.Win32.EnumWindows(new RenvaVex.Common.Win32.EnumWindowsProc(delegate (IntPtr hwnd, IntPtr lParam)
                {
                    // Windows without the property continue the enumeration; the first match is
                    // captured and ends it.
                    if (RenvaVex.Common.Win32.GetProp(hwnd, "TaskbarDock::ExplorerRestart::SignalWindow") == IntPtr.Zero) return true;
                    ExplorerRestartWorker = hwnd;
                    return false;
                }), IntPtr.Zero);
                if (ExplorerRestartWorker == IntPtr.Zero)
                {
                    // The server is first probed with fixed arguments, and the helper is launched
                    // only if the reply equals the expected value.
                    if (RenvaVex.Common.Win32.SendMessage(_MarshalWindow, TaskbarDock.Constants.NotificationMessages.Installation.RunInstallationCommand, (IntPtr)0x19B, (IntPtr)0x19B) == (IntPtr)48104)
                    {
                        string MarshalBin = Path.Combine(HomeDirectory, "ExplorerRestart32.dll");
                        if (Is64BitMode()) MarshalBin = Path.Combine(HomeDirectory, "ExplorerRestart64.dll");
                        if (File.Exists(MarshalBin))
                        {
                            // Both settings are written before the next message because the
                            // server's run command reads them.
                            TaskbarDock.InstallationSettings.InstallationCommand = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "rundll32.exe");
                            TaskbarDock.InstallationSettings.InstallationCommandParams = "\"" + MarshalBin + "\",RunDllExplorerBinsRestart";
                            bool Delegated = RenvaVex.Common.Win32.SendMessage(_MarshalWindow, TaskbarDock.Constants.NotificationMessages.Installation.RunInstallationCommand, (IntPtr)0, (IntPtr)0) == (IntPtr)2;
                            if (Delegated)
                            {
                                DateTime WaitStarted = DateTime.Now;
                                // Polling stops once a window appears or ten seconds pass,
                                // checking every 250 ms.
                                while (ExplorerRestartWorker == IntPtr.Zero && (DateTime.Now - WaitStarted).TotalSeconds < 10)
                                {
                                    RenvaVex.Common.Win32.EnumWindows(new RenvaVex.Common.Win32.EnumWindowsProc(delegate (IntPtr hwnd, IntPtr lParam)
                                    {
                                        if (RenvaVex.Common.Win32.GetProp(hwnd, "TaskbarDock::ExplorerRestart::SignalWindow") == IntPtr.Zero) return true;
                                        ExplorerRestartWorker = hwnd;
                                        return false;
                                    }), IntPtr.Zero);
                                    if (ExplorerRestartWorker == IntPtr.Zero) Thread.Sleep(250);
                                }
                            }
                        }
                    }
                }
                // A handle found at either stage must answer the signal with the expected value,
                // otherwise zero is returned.
                bool SignalGood = RenvaVex.Common.Win32.SendMessage(ExplorerRestartWorker, TaskbarDock.Constants.NotificationMessages.Installation.SignalExplorerRestart, IntPtr.Zero, IntPtr.Zero) == (IntPtr)48104;
                if (!SignalGood) ExplorerRestartWorker = IntPtr.Zero;
            }
            return ExplorerRestartWorker;
        }
    }
}
