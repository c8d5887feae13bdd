using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using TaskbarDock.Constants;
using NativeInterop = RenvaVex.Common.Win32;
using Timer = System.Windows.Forms.Timer;
using Keys = System.Windows.Forms.Keys;
using TaskbarDockUI.Services.Activation;
using TaskbarDockUI.Controls;

namespace TaskbarDockUI.Services
{
    static class Program
    {
        [STAThread]
        private static void Main(string[] Args)
        {
            // Holding exactly Shift+Alt at launch shows a box before anything else runs. Its
            // result is not used, so the box only pauses startup.
            if (Control.ModifierKeys == (Keys.Shift | Keys.Alt))
                if (MessageBox.Show("BINS Starting") == DialogResult.Yes) { }
            TaskbarDock.TraceLog.WriteLine("BINSPERF: START");

            // High priority only for a plain launch or "/startup", both normal service starts. Any
            // other argument runs a helper task, and for those only BelowNormal or Idle is raised
            // to Normal; other classes are left alone.
            if (Args.Length == 0)
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            else if (Args.Length == 1 && Args[0] == "/startup")
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
            else
                if (Process.GetCurrentProcess().PriorityClass == ProcessPriorityClass.BelowNormal)
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                else if (Process.GetCurrentProcess().PriorityClass == ProcessPriorityClass.Idle)
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;

            string argString = "";
            if (Args.Length > 0) argString = Args[0];

            TaskbarDock.TraceLog.WriteLine("BINSPERF: STARTED [" + argString + "]");

            TaskbarDock.Error.InstallErrorHandling(TaskbarDock.BinsVersion.Version);
            TaskbarDock.Error.Log("BinsService", "STARTING [" + argString + "]");
            TaskbarDock.Error.RunWithErrorLogging(MainReal, Args);
            TaskbarDock.Error.Log("BinsService", "EXITING [" + argString + "]");

            TaskbarDock.TraceLog.WriteLine("BINSPERF: EXITING [" + argString + "]");
        }

        public static bool NoHooksMode
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                foreach (var Arg in args) if (Arg.ToLower().Contains("-nohooks")) return true;
                return false;
            }
        }

        public static string CurrentFolder
        {
            get
            {
                return new FileInfo(Application.ExecutablePath).Directory.FullName + "\\";
            }
        }

        public static string SettingsExe
        {
            get
            {
                return new FileInfo(Application.ExecutablePath).Directory.FullName + "\\BinsSettings.exe";
            }
        }

        public static bool IsWinNext()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT && (os.Version.Major > 6 || os.Version.Major >= 6 && os.Version.Minor >= 4)) return true;
            return false;
        }

        private static void MainReal(object Param)
        {
            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN1");
            string[] Args = (string[])Param;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            TaskbarDock.Utils.SetCurrentProcessAppUserModelID(IDs.ModelID);

            
            var MachineSID = WinTrust.MachineSID;
            Environment.CurrentDirectory = Program.CurrentFolder;
            

            NativeInterop.DisableProcessWindowsGhosting();

            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN2");

            // Returns true when the arguments named a one-off task that has already been handled,
            // and then the service must not start.
            bool alreadyRun = StartupFlags.ProcessStartupFlags(Args);

            if (alreadyRun)
            {
                TaskbarDock.TraceLog.WriteLine("BINSPERF: Exiting - Processed Startup Flags");
            }
            else
            {
                TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN3");
                // The signature check comes before any other state is touched, and a failed check
                // ends Main after the message. A certificate chain failure gets its own message,
                // separate from a plain integrity failure.
                if (!Activation.CheckSign.Verified)
                {
                    if (WinTrust.LastWinTrustResult == WinTrust.WinVerifyTrustResult.CertChaningFailure)
                        MessageBox.Show("Bins is a system utility and must verify its integrity before starting, however your system's security certificates are out of date.\n\nPlease ensure your copy of Windows is genuine and your system is up to date with Windows Update. If still having trouble, visit https://www.thawte.com/roots/index.html to obtain the latest root certificates for your system; Bins relies on Thawte Primary Root CA #1. For additional support please contact support@helpdesk.example. Thank you.", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                        MessageBox.Show("Bins' integrity has been compromised. Please reinstall.", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN3b");
                    // A global atom lives until logoff, so an uninstall earlier in this session
                    // keeps the service from starting again until the next logon.
                    if (NativeInterop.GlobalFindAtom("TaskbarDock::Uninstalled") != 0)
                    {
                        TaskbarDock.TraceLog.WriteLine("BINSPERF: Exiting - Uninstalled this session");
                    }
                    else
                    {
                        TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN4");
                        // In a crash restart the previous instance may still be exiting, and 2
                        // seconds gives it time to release its single-instance hold before the
                        // check below.
                        if (StartupFlags.ArgumentsCombined.Contains(TaskbarDock.Error.RECOVERYSTRING)) Thread.Sleep(2000);
                        TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN4b");
                        // Only one instance may run. A second one exits here, before any shell or
                        // timer setup.
                        if (!TaskbarDock.Utils.EnsureOnly("TaskbarDockUI.BasicServices"))
                        {
                            TaskbarDock.TraceLog.WriteLine("BINSPERF: Exiting - Not only one");
                        }
                        else
                        {
                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN5");

                            // After an update in this session the service refuses to run until
                            // reboot, unless the settings allow updating without rebooting.
                            if (NativeInterop.GlobalFindAtom("TaskbarDock::UpdateInstalledThisSession") != 0)
                            {
                                if (!TaskbarDock.Settings.UpdateWithoutRebooting)
                                {
                                    bool retVal = false;

                                    // The override prompt appears only when exactly Ctrl+Shift+Alt
                                    // is held. Otherwise retVal stays false and the reboot message
                                    // follows.
                                    if (Control.ModifierKeys == (Keys.Shift | Keys.Control | Keys.Alt))
                                        retVal = MessageBox.Show(null, "Bins was just updated this session and you should reboot before running.\n\nWould you like to allow it to run anyhow?", "Bins", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

                                    // Accepting the override deletes the atom, so later starts in
                                    // this session skip the prompt too.
                                    if (retVal)
                                        NativeInterop.GlobalKillAtom("TaskbarDock::UpdateInstalledThisSession");
                                    else
                                    {
                                        MessageBox.Show(null, "Bins was just updated this session and requires a reboot to start up.\n\nPlease reboot your computer to use Bins.", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        TaskbarDock.TraceLog.WriteLine("BINSPERF: Exiting - Updated this session");
                                        return;
                                    }

                                }
                            }

                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN6");

                            // Sampled before any startup work; true when the taskbar window did
                            // not exist yet at this point.
                            var useReboot = NativeInterop.FindWindow("Shell_TrayWnd", "") == IntPtr.Zero;
                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN7");

                            // Once the shell link is up, the high priority set in Main is dropped
                            // back to Normal 10 seconds later, so the boost only covers startup.
                            TaskbarDock.ShellIntegrationInterface.ConnectionEstablished += delegate()
                            {
                                TaskbarDock.Utils.QuickTimer(10000, delegate
                                {
                                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
                                });
                            };
                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN8");

                            // A Disabled atom is left by a previous shutdown or by
                            // ExitOtherCopies. Clearing it and broadcasting BinnedItemsChanged
                            // tells integrated windows that bins are active again.
                            if (NativeInterop.GlobalFindAtom("TaskbarDock::Disabled") != 0)
                            {
                                NativeInterop.GlobalKillAtom("TaskbarDock::Disabled");
                                NativeInterop.PostMessage(NativeInterop.HWND_BROADCAST, NativeInterop.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);
                            }

                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN8b");

                            // Set only after the single-instance and update checks pass, so only a
                            // fully started service asks to be restarted after a crash.
                            TaskbarDock.Error.RestartAfterIgnoredCrash = true;

                            // IsReady must be refreshed before it is read. Beta testers are exempt
                            // from the prompt here and get the timed reminders below instead.
                            Activation.Activation.UpdateIsReady();
                            if (!Activation.Activation.IsReady && !Activation.Activation.IsBetaTester)
                                Activation.Activation.DoActivationPrompt();
                            
                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN8d");
                            if (Activation.Activation.IsBetaTester)
                            {
                                // The first tick comes after 10 s and every later one after 10
                                // minutes, so the reminder is checked soon after logon and then
                                // rarely.
                                var tickInterval = 10000;
                                var continuedTimerInterval = (int)TimeSpan.FromMinutes(10).TotalMilliseconds;
                                var cursorPositionLast = Point.Empty;
                                var isFirstTimeThrough = true;
                                var lastNotified = DateTime.MinValue;
                                var tmrMain = new Timer();
                                tmrMain.Interval = tickInterval;
                                tmrMain.Tick += new EventHandler(
                                    delegate
                                    {
                                        // The reminder only appears when the mouse has stayed
                                        // still for a whole tick, so it does not pop up in the
                                        // middle of work.
                                        bool cursorMovedSinceLastTick = cursorPositionLast.X != Control.MousePosition.X || !(cursorPositionLast.Y == Control.MousePosition.Y);
                                        cursorPositionLast = Control.MousePosition;

                                        // after the first tick, they are sitting there the first time, they would have been notified almost immediately, annoyingly
                                        if (isFirstTimeThrough)
                                        {
                                            isFirstTimeThrough = false;
                                            cursorMovedSinceLastTick = false;
                                        }

                                        // make the timer slow down after the first go
                                        if (tmrMain.Interval != continuedTimerInterval) tmrMain.Interval = continuedTimerInterval;

                                        bool givePastXWarning = false;
                                        // Warn during the last 14 days before the
                                        // special-treatment end date and at any time after it. For
                                        // an end date of the 30th, warnings start after the 16th.
                                        if (DateTime.Now < Activation.Activation.DateTreatBetaTestersSpecialUntil)
                                        {
                                            if (DateTime.Now > Activation.Activation.DateTreatBetaTestersSpecialUntil.AddDays(-14.0))
                                            {
                                                givePastXWarning = true;
                                            }
                                        }
                                        else
                                        {
                                            givePastXWarning = true;
                                        }


                                        // After the grace end plus 21 days, an unverified copy
                                        // shuts down every running copy; a verified one stops the
                                        // timer for good.
                                        if (Activation.Activation.GivingUserSpecialTreatment)
                                        {
                                            if (DateTime.Now > Activation.Activation.DateTreatBetaTestersSpecialUntil.AddDays(21.0))
                                            {
                                                if (!Activation.Activation.VerifyVerificationCode())
                                                {
                                                    Program.ExitOtherCopies();
                                                    return;
                                                }
                                                tmrMain.Enabled = false;
                                            }
                                        }

                                        if (givePastXWarning)
                                            if (!cursorMovedSinceLastTick)
                                            {
                                                TimeSpan tsinceLast = DateTime.Now - lastNotified;

                                                // At most one reminder per 24 hours. lastNotified
                                                // starts at MinValue, so the first eligible tick
                                                // always prompts.
                                                if (tsinceLast.TotalHours >= 24)
                                                {
                                                    if (!Activation.Activation.VerifyVerificationCode())
                                                    {
                                                        lastNotified = DateTime.Now;
                                                        Activation.Activation.DoBetaTesterActivationPrompt();
                                                    }
                                                    else
                                                    {
                                                        tmrMain.Enabled = false;
                                                    }
                                                }
                                            }
                                    }
                                );
                                tmrMain.Enabled = true;
                            }

                            TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN8e");
                            
                            // Newer Windows (NT 6.4 and up) gets only the message. Main then
                            // returns without starting services or a message loop.
                            if (IsWinNext())
                            {
                                MessageBox.Show("This copy of Bins is not compatible with this version of Windows. Please obtain a newer version.", "Bins Installation", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                // Startup must run before the tray thread and the injection below,
                                // because it starts the shell integration they use.
                                Startup();
                                TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN9!");

                                // The tray icon gets its own thread and message loop. Without
                                // -nohooks it waits 2 s first, to let the integration start.
                                Thread thread = new Thread(new ThreadStart(delegate
                                {
                                    if (!NoHooksMode) Thread.Sleep(2000);
                                    TrayIcon icon = new TrayIcon();
                                    Application.Run();
                                }));
                                // Mono's Application.Exit ends the first thread's loop alone; a
                                // background tray thread then ends with it, as both do on .NET.
                                thread.IsBackground = true;
                                thread.Start();

                                // Shell_TrayWnd missing means the taskbar is not up yet, as at an
                                // early logon, so injection is deferred to the polling timer
                                // below; otherwise elevated hooks start at once.
                                if (NativeInterop.FindWindow("Shell_TrayWnd", "") == IntPtr.Zero)
                                {

                                    WaitForShellThenInject();
                                }
                                else
                                {
                                    StartElevatedHooks();
                                }

                                
                                TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN10");

                                var recyclebinjumplisttimer = new Timer();
                                // The jump list is set by a separate copy of this exe run with
                                // "/setrecyclebinjumplist". The timer runs once, and a failed
                                // launch is ignored.
                                recyclebinjumplisttimer.Interval = 10000; // while cheap, this causes our settings to load a lot; bad to hit it right at startup
                                recyclebinjumplisttimer.Tick += delegate
                                {
                                    recyclebinjumplisttimer.Stop();
                                    try
                                    {
                                        Process.Start(Application.ExecutablePath, "/setrecyclebinjumplist");
                                    }
                                    catch { }
                                };
                                recyclebinjumplisttimer.Start();

                                // The current version is recorded only after startup has got this
                                // far.
                                TaskbarDock.Settings.LastVersion = TaskbarDock.BinsVersion.Version;
                                TaskbarDock.Settings.LastVersionBuild = TaskbarDock.BinsVersion.BUILD;

                                // On Windows 8 the loader DLL that matches the process bitness,
                                // TaskbarDockLoader64.dll or TaskbarDockLoader32.dll, is started
                                // through rundll32 at its StartBins entry.
                                if (TaskbarDock.Utils.IsWin8())
                                {
                                    var win8dock_dll = Path.Combine(Program.CurrentFolder, "TaskbarDockLoader");
                                    if (TaskbarDock.Utils.Is64BitMode()) win8dock_dll += "64"; else win8dock_dll += "32";
                                    win8dock_dll += ".dll";
                                    Process.Start("rundll32", string.Format("\"" + win8dock_dll + "\",StartBins"));
                                }

                                // Reaching the message loop ends any crash-recovery state flagged
                                // for this session.
                                NativeInterop.GlobalKillAtom("TaskbarDock::InCrashRecovery");
                                TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN11<");
                                Application.Run();
                                TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN12>");

                                ShutDown(); // doesnt run in the case of crash, but otherwise ensures we get proper main window exit cleanliness

                                TaskbarDock.TraceLog.WriteLine("BINSPERF: MAIN13");
                                // On a normal exit, set the Disabled atom and broadcast so that
                                // other processes remove binned icons. The next start clears it
                                // again.
                                if (DisableTaskbarRearrangeOnShutdown)
                                {
                                    NativeInterop.GlobalAddAtom("TaskbarDock::Disabled");
                                    NativeInterop.PostMessage(NativeInterop.HWND_BROADCAST, NativeInterop.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On by default, so a normal shutdown always marks the session disabled.
        /// </summary>
        public static bool DisableTaskbarRearrangeOnShutdown = true;

        private static void Startup()
        {
            // Overlay bitmaps are only valid for a running instance, so any left by a crash are
            // deleted before the shell integration starts.
            CleanTaskbarIconOverlaysFolder(); // immediately do, in case crashed

            // provide a chance for the shellintegrationinterface to init a bit
            TaskbarDock.AppIntegrationInterface.Start(false);

            // A 100 ms pause after AppIntegrationInterface starts; skipped with -nohooks.
            if (!NoHooksMode)
            System.Threading.Thread.Sleep(100);


            LocalServices.Start();
            ExtensionsManager.Start();
            TaskbarDock.ShellIntegrationInterface.Start();

            var CleanBinDirs = new Timer();
            CleanBinDirs.Interval = 2000; // initially run at 2 seconds, then at the slower interval once things are up
            CleanBinDirs.Tick += delegate
            {
                // Runs every 2 s until CleanBinFolders reports that pinned links and taskbar items
                // exist, then every 24 minutes (1,440,000 ms). Disable and enable restart the
                // countdown at the new interval.
                if (CleanBinFolders())
                {
                    var newInterval = 1440000;
                    if (CleanBinDirs.Interval != newInterval)
                    {
                        CleanBinDirs.Interval = newInterval;
                        CleanBinDirs.Enabled = false;
                        CleanBinDirs.Enabled = true; // restart timer count
                    }
                }

                // The error log is trimmed on every tick, even while bin cleaning has nothing to
                // do yet.
                TaskbarDock.Error.TrimLog();
            };
            CleanBinDirs.Start();

            // The working set is trimmed only when OptimizeForLowMemory is on: after settings
            // change, 5 s and 10 s after start, every 30 minutes, and once mouse activity goes
            // quiet.
            TaskbarDock.ShellIntegrationInterface.Taskbar.SettingsChanged += delegate
            {
                if (TaskbarDock.Settings.OptimizeForLowMemory) NativeInterop.ResetWorkingSet();
            };

            TaskbarDock.Utils.QuickTimer(5000, delegate()
            {
                if (TaskbarDock.Settings.OptimizeForLowMemory) NativeInterop.ResetWorkingSet();
            });

            TaskbarDock.Utils.QuickTimer(10000, delegate()
            {
                if (TaskbarDock.Settings.OptimizeForLowMemory) NativeInterop.ResetWorkingSet();
            });

            var rwstimer = new Timer();
            rwstimer.Interval = 30 /*min*/ * 60 /*sec*/ * 1000 /*msPerSec*/;
            rwstimer.Tick += (_, __) =>
            {
                if (TaskbarDock.Settings.OptimizeForLowMemory) NativeInterop.ResetWorkingSet();
            };
            rwstimer.Start();

            lastinteraction = DateTime.MinValue;
            TaskbarDock.ShellIntegrationInterface.Taskbar.MouseoverChanged += new MethodInvoker(
                delegate
                {
                    lastinteraction = DateTime.Now;
                }
            );

            var moveinteractiontimer = new Timer();
            moveinteractiontimer.Interval = 30000;
            moveinteractiontimer.Tick += delegate
            {
                // MinValue means no taskbar mouseover since the last trim. The trim waits until at
                // least 15 s have passed since the last mouseover, checked every 30 s, and then
                // resets, so it happens once per burst of activity.
                if (lastinteraction == DateTime.MinValue)
                    return; // dont do anything, don't need to

                TimeSpan ts = DateTime.Now - lastinteraction;
                if (ts.TotalSeconds < 15.0) return; // moved recently

                if (TaskbarDock.Settings.OptimizeForLowMemory) NativeInterop.ResetWorkingSet();

                lastinteraction = DateTime.MinValue;
            };
            moveinteractiontimer.Start();

            // our installer can not place this if it can't get admin rights (would pll up a prompt during install which is bad
            // so its our responsibility to install it the first time also
            if (!TaskbarDock.Settings.StartMenuEntryCreated)
                if (Installation.CreateStartMenuLink()) TaskbarDock.Settings.StartMenuEntryCreated = true;
        }
        static DateTime lastinteraction = DateTime.MinValue;

        /// <summary>
        /// Names the WPF DragExtender, so it stays out of MainReal: Mono rejects a whole method that
        /// names a WPF type, even in a branch not taken.
        /// </summary>
        private static void WaitForShellThenInject()
        {
            // An off-screen 10x10 window that is never activated gives
            // this thread a visible window while it waits for the shell;
            // it is closed once injection has happened.
            var wnd = new DragExtender();
            wnd.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            wnd.Left = -10000;
            wnd.Top = -10000;
            wnd.Width = 10;
            wnd.Height = 10;
            wnd.ShowActivated = false;
            wnd.Visibility = System.Windows.Visibility.Visible;
            var injecttimer = new Timer();
            injecttimer.Interval = 10;
            injecttimer.Tick += delegate(object sender, EventArgs e)
            {

                    // explorer not ready yet; do a cheap test to see if it is or not, then if not, delay the injection
                    if (NativeInterop.FindWindow("Shell_TrayWnd", "") == IntPtr.Zero) return; // not yet..
                    if (!NativeInterop.IsWindowVisible(NativeInterop.FindWindow("Shell_TrayWnd", ""))) return; // not fully loaded yet..
                    // Third test: a Shell_TrayWnd with no GW_CHILD (5)
                    // window yet has not built its contents, so injecting
                    // now would be too early; the timer keeps polling
                    // every 10 ms until a child exists.
                    if (NativeInterop.GetWindow(NativeInterop.FindWindow("Shell_TrayWnd", ""), 5) == IntPtr.Zero) return;
                        // Stop the timer before the slow injection call so
                        // that a later tick cannot start a second injection
                        // while this one runs.
                        injecttimer.Stop();
                        Installation.LoadDllInExplorerViaHook(false);
                        wnd.Close();
                        StartElevatedHooks();
            
            };
            injecttimer.Start();
        }

        // only starts hook server for now, not the injecting client subprocesses, as we'd have to get CreateProcessWithLogonW which does
        // command line inputs and working directories.
        private static void StartElevatedHooks()
        {
            // Runs only when binning elevated programs is enabled, UAC is on or the user is
            // standard, and this process is not itself the "/elevatedhooks" instance. The elevated
            // copy is started through the "Bins-UAC-Helper" scheduled task, and failures are only
            // logged.
            if (!TaskbarDock.Settings.BinElevatedPrograms) return;
            if (!TaskbarDock.UACTools.IsUACEnabled_OrIsStandardUser()) return;
            if (StartupFlags.ArgumentsCombined.ToLower().Contains("/elevatedhooks"))
                return; // we're already the process to be elevated
            try
            {
                Process.Start(new ProcessStartInfo { CreateNoWindow = true, UseShellExecute = false, FileName = "SCHTASKS.EXE", Arguments = "/RUN /TN \"Bins-UAC-Helper\"" });
            }
            catch (Exception ex)
            {

                TaskbarDock.Error.Log("Unable to start UAC-Helper from task scheduler", ex);
            }
        }

        // only starts hook server for now, not the injecting client subprocesses, as we'd have to get CreateProcessWithLogonW which does
        // command line inputs and working directories.
        private static void StartElevatedHooks_Old() // keeping in case we need it later
        {
            if (!TaskbarDock.Settings.BinElevatedPrograms) return;
            if (!TaskbarDock.UACTools.IsUACEnabled_OrIsStandardUser()) return;
            if (StartupFlags.ArgumentsCombined.ToLower().Contains("/elevatedhooks"))
                return; // we're already the process to be elevated

            ProcessStartInfo pInfo = new ProcessStartInfo();
            pInfo.UseShellExecute = true;
            pInfo.Verb = "runas";
            pInfo.FileName = Application.ExecutablePath;
            pInfo.Arguments = "/elevatedhooks";
            try
            {
                Process.Start(pInfo);
            }
            catch
            {
                try
                {
                    Process.Start(pInfo); // retry once, such as exception thrown by registry inaccessibility
                }
                catch { }
            }
        }

        private static void ShutDown()
        {
            // Stops the interfaces in the reverse of their start order in Startup.
            TaskbarDock.AppIntegrationInterface.Stop();
            ExtensionsManager.Stop();
            LocalServices.Stop();
            TaskbarDock.ShellIntegrationInterface.Stop();
        }

        internal static void ExitOtherCopies()
        {
            // The Disabled atom and the broadcast come before the tray windows are told to exit,
            // so docks drop binned icons even if a copy ends abnormally.
            NativeInterop.GlobalAddAtom("TaskbarDock::Disabled"); // flag for this runtime so abnormal exits are restored, icons removed from dock
            NativeInterop.PostMessage(NativeInterop.HWND_BROADCAST, NativeInterop.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);

            // Finds the first top-level window tagged with the TrayIcon property and posts it
            // WM_USER+321. Returning false stops enumeration after that one window.
            NativeInterop.EnumWindows(delegate(IntPtr hwnd, IntPtr lParam)
            {
                if (NativeInterop.GetProp(hwnd, "TaskbarDockUI.TrayIcon") == IntPtr.Zero)
                    return true;

                NativeInterop.PostMessage(hwnd, NativeInterop.WM_USER + 321, IntPtr.Zero, IntPtr.Zero);
                return false;

            }, IntPtr.Zero);
        }

        private static void GlassWindowTester(bool RunAsApp)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            GlassPopup.PopupsAreNoActivate = false;

            var popup = new GlassPopup();
            popup.DragMoves = true;
            popup.DemoLayers = true;
            popup.LayeredBounds = new Rectangle(100, 100, 200, 100);
            popup.ArrowLocation = DockStyle.None;
            popup.ShowInnerFrame = false;
            popup.ArrowTarget = new Point(Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2);
            popup.ArrowLocation = DockStyle.None;
            popup.LayeredWindowMovedSized += delegate(object sender, EventArgs e)
            {

            };

            int opacityChangeDirection = 1;
            Timer opacTimer = new Timer();
            opacTimer.Interval = 1;
            opacTimer.Tick += delegate(object sender, EventArgs e)
            {
                double newOpac = popup.LayeredOpacity;
                newOpac += .05 * opacityChangeDirection;
                if (newOpac < 0.0) newOpac = 0.0;
                if (newOpac > 1.0) newOpac = 1.0;

                if (newOpac == 0.0 || newOpac == 1.0) opacityChangeDirection *= -1;

                if (Control.MouseButtons != MouseButtons.None)
                {
                }
            };
            opacTimer.Start();

            if (RunAsApp) Application.Run(popup);
            else popup.Visible = true;
        }

        /// <summary>
        /// Returns true if any icons actually exist in binsdata, false if just system bin folders (used for intializing the folders)
        /// </summary>
        private static bool CleanBinFolders()
        {
            // Returns false until both pinned link names and taskbar items are known, so no folder
            // is judged stale against empty lists at startup.
            var settingsLinks = TaskbarDock.AppIntegrationInterface.GetPinnedLinkNames();
            if (settingsLinks.Count == 0) return false;
            if (TaskbarDock.ShellIntegrationInterface.TaskbarList.Items.Count == 0) return false;
            if (!Directory.Exists(Directories.PinnedLinksFolders.BinnedApps)) return true; // true as in nothing to do

            var unwantedDirs = new List<string>();
            try
            {
                // Enumeration errors are swallowed, and each delete is tried on its own so that
                // one locked folder does not stop the rest.
                foreach (var item in new DirectoryInfo(Directories.PinnedLinksFolders.BinnedApps).GetDirectories())
                {
                    // A folder is kept if its name matches a pinned link, compared without case,
                    // or a current taskbar item. Everything else under BinnedApps is deleted with
                    // its contents.
                    if (TaskbarDock.Utils.ListsContainsCaseInsensitive(settingsLinks, item.Name)) continue;
                    if (TaskbarDock.ShellIntegrationInterface.TaskbarList.FindItem(item.Name) != null) continue;

                    unwantedDirs.Add(item.FullName);
                }
            }
            catch { }

            try
            {
                foreach (var dir in unwantedDirs) 
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch { }
                }
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Returns true if we did indeed run the cleanup
        /// </summary>
        private static bool CleanTaskbarIconOverlaysFolder()
        {
            if (!Directory.Exists(Directories.SettingsFolders.TaskbarPinnedAppIconOverlays)) return true; // true as in nothing to do

            var unwantedFiles = new List<string>();
            try
            {
                // All .bmp overlays are deleted, and each failure is ignored separately.
                foreach (var item in new DirectoryInfo(Directories.SettingsFolders.TaskbarPinnedAppIconOverlays).GetFiles("*.bmp"))
                {
                    unwantedFiles.Add(item.FullName);
                }
            }
            catch { }
            
            try
            {
                foreach (var file in unwantedFiles)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch { }
                }
            }
            catch { }
            
            return true;
        }

        public static List<string> BinnedLinksRecentlyPinnedToTaskbar = new List<string>();
        public static void PinBinnedLinks()
        {
            // The list is replaced, not cleared, so it holds only the links pinned by this call.
            // UnPinBinnedLinks reads it.
            BinnedLinksRecentlyPinnedToTaskbar = new List<string>();

            if (TaskbarDock.ShellIntegrationInterface.TaskbarList.Items.Count == 0) return;

            var binFolders = new List<string>();
            foreach (TaskbarDock.ShellIntegrationInterface.TaskbarItem item in TaskbarDock.ShellIntegrationInterface.TaskbarList.Items) binFolders.Add(item.BinFolder);
            
            foreach (var binFolder in binFolders)
            {
                try // try not to skip out on any links due to errors
                {
                    if (!Directory.Exists(binFolder)) continue;
                    foreach (var fileInfo in new DirectoryInfo(binFolder).GetFiles())
                    {
                        try // try not to skip out on any links due to errors
                        {
                            // only take links and url shortcuts
                            if (!fileInfo.FullName.ToLower().EndsWith(".lnk") && !fileInfo.FullName.ToLower().EndsWith(".url") && !fileInfo.FullName.ToLower().EndsWith(".website"))
                                continue;

                            // Replace removes every occurrence of the extension text, so a name
                            // like "a.lnk.lnk" becomes "a".
                            var sBasename = fileInfo.Name.Replace(fileInfo.Extension, "");
                            var sDestination = Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, fileInfo.Name);

                            // Links are skipped if they already have a taskbar button, share their
                            // bin folder's name, or already exist as a real file in the pinned
                            // folder.
                            if (TaskbarDock.ShellIntegrationInterface.TaskbarList.FindItem(sBasename) != null) continue; // already running and has button on taskbar, should be pinned or not natively.
                            if (new DirectoryInfo(binFolder).Name.ToLower() == sBasename.ToLower()) continue; // prevent an issue with a msi's tray icon having same name as its bin folder..

                            // a 'real' file, like a parked launcher, not pinned
                            if (File.Exists(sDestination))
                                continue;
                            TaskbarDock.ShellIntegrationInterface.Taskbar.PinToTaskbar(fileInfo.FullName);
                            BinnedLinksRecentlyPinnedToTaskbar.Add(fileInfo.FullName);
                            // The 50 ms between pins paces the shell calls.
                            System.Threading.Thread.Sleep(50);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        public static void UnPinBinnedLinks() 
        {
            // turn into a new list, so we can waste it
            var list = new List<string>();
            // Builds a reversed copy, so links are unpinned in the opposite order to how they were
            // pinned.
            foreach (var lnk in Program.BinnedLinksRecentlyPinnedToTaskbar) { list.Insert(0, lnk); }

            foreach (var lnk in list)
            {
                try
                {
                    // The copy in the taskbar pinned folder is unpinned when it exists; otherwise
                    // the original path in the bin is used.
                    var lnkdest = Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, new FileInfo(lnk).Name);
                    if (File.Exists(lnkdest))
                        TaskbarDock.ShellIntegrationInterface.Taskbar.UnPinFromTaskbar(lnkdest);
                    else
                        TaskbarDock.ShellIntegrationInterface.Taskbar.UnPinFromTaskbar(lnk);
                }
                catch { }
                System.Threading.Thread.Sleep(50);
            }

            // A final 1 s pause comes after all unpins, before returning.
            System.Threading.Thread.Sleep(1000);
        }
    }

}
