/*
 * Handles the command-line flags at startup. ProcessStartupFlags returns true when it handled a
 * flag and the process should stop, and false when normal startup should continue. It first
 * records the arguments for relaunching. Next it looks for "nostartreason" anywhere in the
 * arguments and, if found, shows a startup-failure message. Otherwise it dispatches on the first
 * argument. Install-type verbs are relaunched elevated with a "2" suffix, and a second switch
 * handles those suffixed verbs in the new process. Several branches use EnsureOnly or global atoms
 * so that duplicate or conflicting instances stop quietly.
 */
using RenvaVex.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TaskbarDock;
using TaskbarDockUI.Services.Activation;

namespace TaskbarDockUI.Services {
    static class StartupFlags {
        /// <summary>
        /// Built by appending and never reset, so a second call to ProcessStartupFlags would add to
        /// the text from the first call.
        /// </summary>
        public static string ArgumentsCombined = "";
        public static string ArgumentFirst = "";
        public static string[] Arguments = new string[0];
        public static bool ProcessStartupFlags(string[] Args) {
            // With no arguments nothing is recorded, and false lets normal startup continue.
            if (Args.Length == 0) return false;
            Arguments = Args;
            ArgumentFirst = Args[0];
            foreach (string Arg in Args) {
                // Each argument is followed by a space, and arguments containing spaces are
                // quoted. For example {"/a", "b c"} becomes "/a \"b c\" ", which is the form
                // Error.RelaunchArgs receives.
                if (Arg.Contains(" ")) ArgumentsCombined += "\"" + Arg + "\" ";
                else ArgumentsCombined += Arg + " ";
            }
            Error.RelaunchArgs = ArgumentsCombined;

            // This is a case-insensitive substring test on the joined arguments, so the flag is
            // found in any position, not only the first.
            if (ArgumentsCombined.ToLower().Contains("nostartreason")) {
                // Only one failure report shows at a time: if EnsureOnly fails, the call returns
                // true without showing anything.
                if (!TaskbarDock.Utils.EnsureOnly("nostartreason")) return true;
                // If either of these global atoms exists, the report is skipped, but the process
                // still stops.
                if (RenvaVex.Common.Win32.GlobalFindAtom("TaskbarDock::Uninstalled") != 0) return true;
                if (RenvaVex.Common.Win32.GlobalFindAtom("TaskbarDock::InstalledThisSession") != 0) return true;

                if (ArgumentsCombined.ToLower().Contains("-errors")) {
                    // When the signature check failed, WinTrust.LastWinTrustResult separates a
                    // certificate-chain failure from any other trust failure, and each gets its
                    // own log entry and message.
                    if (!(TaskbarDockUI.Services.Activation.CheckSign.Verified)) {
                        if (TaskbarDockUI.Services.Activation.WinTrust.LastWinTrustResult == TaskbarDockUI.Services.Activation.WinTrust.WinVerifyTrustResult.CertChaningFailure) {
                            TaskbarDock.Error.Log("StartupFail - BadCerts");
                            System.Windows.Forms.MessageBox.Show(
                                "Bins is a system utility and must verify its integrity before starting, however your system's security certificates are out of date.\n\nPlease ensure your copy of Windows is genuine and your system is up to date with Windows Update. If still having trouble, visit https://www.thawte.com/roots/index.html to obtain the latest root certificates for your system; Bins relies on Thawte Primary Root CA #1. For additional support please contact support@contoso.example. Thank you.",
                                "Bins",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        } else {
                            TaskbarDock.Error.Log("StartupFail - FailIntegrety");
                            System.Windows.Forms.MessageBox.Show(
                                "Bins' integrity has been compromised. Please reinstall.",
                                "Bins",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                        }
                    } else {
                        // The signature verified, so a generic startup-failure message is shown
                        // instead.
                        TaskbarDock.Error.Log("StartupFail - ShouldBeFine");
                        System.Windows.Forms.MessageBox.Show(
                            "Bins was unable to start on your system. To help us best look in to this problem, please contact support at support@contoso.example and include a copy of your Bins error log. Thank you.",
                            "Bins",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                } else if (ArgumentsCombined.ToLower().Contains("noaccessible")) {
                    System.Windows.Forms.MessageBox.Show(
                            "A required Windows component (Microsoft Active Accessibility) is not correctly installed - Bins was unable to start.\n\nTo help us best look in to this problem, please contact support at support@contoso.example and include a copy of your Bins error log. Thank you.",
                            "Bins",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                } else {
                    System.Windows.Forms.MessageBox.Show(
                            "Bins was unable to start on your system. To help us best look in to this problem, please contact support at support@contoso.example and include a copy of your Bins error log. Thank you.",
                            "Bins",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                }
                // After any of these messages, the error data folder is opened in the shell if it
                // exists, and failures to open it are ignored.
                try {
                    if (System.IO.Directory.Exists(TaskbarDock.Constants.Directories.ErrorData)) System.Diagnostics.Process.Start(TaskbarDock.Constants.Directories.ErrorData);
                } catch { }
                return true;
            }

            // Matching is exact and case-sensitive against the first argument only, unlike the
            // substring tests above.
            switch (Args[0]) {
                case "/about":
                    // A second /about while one is already showing just exits.
                    if (!TaskbarDock.Utils.EnsureOnly("TaskbarDock::About")) return true;

                    string Notice = "";
                    Notice += "Version: v" + TaskbarDock.BinsVersion.Version + " (" + TaskbarDock.BinsVersion.BUILDDATESTRING + ")";
                    Notice += "\n\n";
                    Notice += "\"Bins\" and the terms \"Bin\" and \"Binned\" are trademarks of Contoso Labs LLC.";
                    Notice += "\n\n";
                    Notice += "Copyright ©2010-2011 Contoso Labs LLC";
                    // There is no owner window, so the Win32 topmost and set-foreground flags are
                    // cast into MessageBoxOptions to bring the box to the front.
                    System.Windows.Forms.MessageBox.Show(
                        null,
                        Notice,
                        "About Bins",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1,
                        (MessageBoxOptions)(RenvaVex.Common.Win32.MB_TOPMOST | RenvaVex.Common.Win32.MB_SETFOREGROUND)
                        );
                    return true;
                case "/setrecyclebinjumplist":
                    // Error.SilenceErrors is called first, so a failure here ends up only as a log
                    // entry.
                    TaskbarDock.Error.SilenceErrors();
                    try {
                        // Looks for BinsLauncher.exe first in the parent of the current folder,
                        // then in the current folder.
                        string BinsLauncher = System.IO.Path.Combine(new DirectoryInfo(TaskbarDock.Utils.CurrentFolder).Parent.FullName, "BinsLauncher.exe");
                        if (!File.Exists(BinsLauncher)) BinsLauncher = System.IO.Path.Combine(TaskbarDock.Utils.CurrentFolder, "BinsLauncher.exe"); // when running from the build folder, fall back on ourselves for the BinsLauncher.exe location
                        if (!File.Exists(BinsLauncher)) throw new Exception("Could not find BinsLauncher.exe");
                        TaskbarDock.NativeMethods.CreateRecycleBinJumpList(BinsLauncher);
                    } catch (Exception ex) {
                        TaskbarDock.Error.Log("Problem setting up recycle bin jumplist", ex);
                    }
                    return true;
                case "/enable":
                    // /enable removes the Disabled atom and /disable adds it. Both then broadcast
                    // the registered BinnedItemsChanged message so running instances can react to
                    // the change.
                    RenvaVex.Common.Win32.GlobalKillAtom("TaskbarDock::Disabled");
                    RenvaVex.Common.Win32.PostMessage(RenvaVex.Common.Win32.HWND_BROADCAST, RenvaVex.Common.Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);
                    return true;
                case "/disable":
                    RenvaVex.Common.Win32.GlobalAddAtom("TaskbarDock::Disabled");
                    RenvaVex.Common.Win32.PostMessage(RenvaVex.Common.Win32.HWND_BROADCAST, RenvaVex.Common.Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);
                    return true;
                case "/elevatedhooks":
                    // The first pass, without /run, starts a new instance instead of hooking in
                    // this process.
                    if (!ArgumentsCombined.ToLower().Contains("/run")) {
                        // launch a medium mode instance, to work around vista/7 (and probably future versions) UIPI issues. this function will be called again inside the new instance, where the /run flag will be present
                        RenvaVex.Common.Win32.EnumWindowsProc CallbackProc = null;
                        string BinsPath = System.Windows.Forms.Application.ExecutablePath;
                        IntPtr ExistingHwnd = IntPtr.Zero;
                        DateTime StartWaitTimestamp = DateTime.Now;
                        // Polls every 100 ms for a top-level window that has the TrayIcon
                        // property, and gives up after about 30 seconds.
                        while (ExistingHwnd == IntPtr.Zero) {
                            CallbackProc = delegate(IntPtr hwnd, IntPtr lParam) {
                                if (RenvaVex.Common.Win32.GetProp(hwnd, "TaskbarDockUI.TrayIcon") == IntPtr.Zero) return true;
                                ExistingHwnd = hwnd;
                                return false;  //stop enumerating
                            };
                            RenvaVex.Common.Win32.EnumWindows(CallbackProc, IntPtr.Zero);
                            if (ExistingHwnd == IntPtr.Zero) Thread.Sleep(100);
                            if ((DateTime.Now - StartWaitTimestamp).TotalSeconds > 30) break;
                        }

                        // The launch target is the executable of the window that was found, and
                        // the launch happens only if that path names an existing file.
                        BinsPath = TaskbarDock.NativeMethods.GetWindowProcessPath(ExistingHwnd);

                        bool Started = false;
                        if (File.Exists(BinsPath)) {
                            try {
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.FileName = BinsPath;
                                // The new process gets /run, so it takes the second pass below.
                                startInfo.Arguments = "/elevatedhooks /run";
                                startInfo.WorkingDirectory = new FileInfo(startInfo.FileName).DirectoryName;
                                Process.Start(startInfo);
                                Started = true;
                            } catch { }
                        }
                        return true;
                    }
                    // The second pass allows a single hooks instance; a duplicate stops here.
                    if (!TaskbarDock.Utils.EnsureOnly("TaskbarDock::ElevatedHooks")) return true;

                    IntPtr HostWindow = IntPtr.Zero;
                    // Finds the window carrying the ShellInterface property, which serves as the
                    // host whose lifetime bounds the hooks.
                    RenvaVex.Common.Win32.EnumWindows(delegate(IntPtr hwnd, IntPtr lParam) {
                        if (RenvaVex.Common.Win32.GetProp(hwnd, "TaskbarDock::ShellInterface") == IntPtr.Zero) return true;
                        HostWindow = hwnd;
                        return false;  //stop enumerating
                    }, IntPtr.Zero);

                    IntPtr TrayHWND = RenvaVex.Common.Win32.FindWindow("Shell_TrayWnd", "");
                    // Without both the taskbar window and the host window, no hooks are started.
                    if (TrayHWND == IntPtr.Zero || HostWindow == IntPtr.Zero) return true;

                    // The working set is trimmed before and after starting the hooks. The process
                    // then polls every 500 ms until either window is gone, and stops the hooks
                    // before returning.
                    RenvaVex.Common.Win32.ResetWorkingSet();
                    TaskbarDock.AppIntegrationInterface.StartHooks(true);
                    Thread.Sleep(500);
                    RenvaVex.Common.Win32.ResetWorkingSet();
                    while (RenvaVex.Common.Win32.IsWindow(TrayHWND) && RenvaVex.Common.Win32.IsWindow(HostWindow)) Thread.Sleep(500);
                    TaskbarDock.AppIntegrationInterface.StopHooks();
                    return true;
                case "/activatetrial":
                    if (!(CheckSign.Verified)) return true;
                    return true;
                case "/checkforupdates":
                    // The argument passed to PerformUpdateCheck is the only difference between
                    // /checkforupdates (false) and /forcecheckforupdates (true).
                    UpdateChecking.PerformUpdateCheck(false);
                    return true;
                case "/forcecheckforupdates":
                    UpdateChecking.PerformUpdateCheck(true);
                    return true;
            }
            
            // These verbs relaunch this executable through the shell "runas" verb with "2"
            // appended, so "/install" becomes "/install2", which the switch below handles in the
            // elevated process. This process waits for that one to exit. If the launch fails, for
            // example because elevation is declined, the exception is swallowed and true is still
            // returned.
            if (Args[0] == "/install" || Args[0] == "/uninstall" || Args[0] == "/register" || Args[0] == "/unregister" || Args[0] == "/installservice" || Args[0] == "/uninstallservice") {
                try {
                    ProcessStartInfo proc = new ProcessStartInfo();
                    proc.UseShellExecute = true;
                    proc.FileName = Application.ExecutablePath;
                    proc.Verb = "runas";
                    proc.Arguments = Args[0] + "2";
                    Process p = Process.Start(proc);
                    p.WaitForExit();
                } catch { }
                return true;
            }

            // The suffixed verbs and the other maintenance actions run in this process.
            switch (Args[0]) {
                case "/restartexplorer":
                    Installation.RestartExplorer();
                    return true;
                case "/installservice2":
                    Installation.InstallUACHelper();
                    Installation.InstallPreloadService();
                    return true;
                case "/uninstallservice2":
                    Installation.UninstallUACHelper();
                    Installation.UninstallPreloadService();
                    return true;
                case "/installcodec":
                    Installation.InstallHelpVideoCodec(true);
                    return true;
                case "/ngen":
                    Installation.NGen();
                    return true;
                case "/registerandload":
                    Installation.Register();
                    Installation.LoadDllInExplorer();
                    return true;
                case "/install2":
                    Installation.Install();
                    return true;
                case "/register2":
                    Installation.Register();
                    return true;
                case "/unregister2":
                    Uninstallation.UnRegister();
                    return true;
                case "/clearsettings":
                    // Declining the confirmation returns true without changing anything. Otherwise
                    // other copies are told to exit, and after a 2.5 second pause the settings are
                    // cleared.
                    if (MessageBox.Show("Are you sure you want to clear your Bins settings data?", "Bins", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return true;
                    Program.ExitOtherCopies();
                    Thread.Sleep(2500);
                    Uninstallation.ClearSettings();
                    MessageBox.Show("Bins' settings have been cleared.", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                case "/uninstall2":
                    Uninstallation.Uninstall(true, true);
                    return true;
                case "/loaddll":
                    Installation.LoadDllInExplorer();
                    // Pauses 250 ms after the load request before this process returns.
                    System.Threading.Thread.Sleep(250);
                    return true;
                case "/fixpermissions":
                    Installation.ResetDataFolderPermissions();
                    return true;
                // /exit, /quit, /close and /unload are aliases that only tell other running copies
                // to exit.
                case "/exit":
                    Program.ExitOtherCopies();
                    return true;
                case "/quit":
                    Program.ExitOtherCopies();
                    return true;
                case "/close":
                    Program.ExitOtherCopies();
                    return true;
                case "/unload":
                    Program.ExitOtherCopies();
                    return true;
            }
            // The first argument matched no flag, so false lets normal startup go on. The recorded
            // argument fields stay set.
            return false;
        }
    }
}
