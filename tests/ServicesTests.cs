using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDock.Constants;
using TaskbarDockUI.Services;
using Xunit;

/// <summary>
/// The installed layout (the launcher one folder above the exe) in a temporary folder, for running
/// the installer switches in a process of their own, as the installer does.
/// </summary>
public sealed class InstalledLayout : IDisposable
{
    public readonly string Base = Path.Combine(Path.GetTempPath(), "Bins-" + Guid.NewGuid().ToString("N"));
    public readonly string App;
    public readonly string Launcher;

    public InstalledLayout()
    {
        App = Path.Combine(Base, "app");
        Launcher = Path.Combine(Base, "BinsLauncher.exe");
        Directory.CreateDirectory(App);
        foreach (string Item in Directory.GetFiles(Path.Combine(StandInTaskbar.Root, "TaskbarDockUI/bin/Release/net48")))
            File.Copy(Item, Path.Combine(App, Path.GetFileName(Item)));
        File.WriteAllText(Launcher, "");
    }

    public void Run(string Switch)
    {
        Process Exe = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(App, "TaskbarDockUI.exe") + "\" " + Switch) { UseShellExecute = false });
        Assert.True(Exe.WaitForExit(60000));
    }

    public void Dispose()
    {
        Directory.Delete(Base, true);
    }
}

[Collection("Taskbar")]
public class ServicesTests
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static UsageData SavedUsage(string ValueName)
    {
        return new UsageData(BinsWeb.Encryption.DecryptDES(RegistryUtils.LoadCU(Registry.Binny_Settings, ValueName, ""), TaskbarDockUI.Services.Activation.Keys.Activation_PublicSymetricalEncryptionKey_FirstPass));
    }

    /// <summary>
    /// Runs Test and then puts back the machine-wide installation values it may change, and the
    /// session atoms.
    /// </summary>
    private static void KeepingMachineState(Action Test)
    {
        string Installed = RegistryUtils.LoadLM(Registry.Binny_Installation, "DateInstalled", "");
        string Key = RegistryUtils.LoadLM(Registry.Binny_Installation, "InstallKey", "");
        try
        {
            Test();
        }
        finally
        {
            if (Installed == "") RegistryUtils.DeleteValueLM(Registry.Binny_Installation, "DateInstalled");
            else RegistryUtils.SaveLM(Registry.Binny_Installation, "DateInstalled", Installed);
            if (Key == "") RegistryUtils.DeleteValueLM(Registry.Binny_Installation, "InstallKey");
            else RegistryUtils.SaveLM(Registry.Binny_Installation, "InstallKey", Key);
            foreach (string Atom in new[] { "TaskbarDock::InstalledThisSession", "TaskbarDock::Uninstalled", "TaskbarDock::Disabled" })
                Win32.GlobalKillAtom(Atom);
        }
    }

    [Fact]
    public void ClearSettingsRemovesTheSettingsButKeepsTheBins()
    {
        Settings.UseBetas = true;
        InstallationSettings.ShowedWelcomeScreen = true;
        string ItemSettings = Path.Combine(Directories.SettingsFolders.TaskbarPinnedAppSettings, "Alpha.xml");
        string Bin = Path.Combine(Directories.PinnedLinksFolders.BinnedApps, "Alpha");
        Directory.CreateDirectory(Directories.SettingsFolders.TaskbarPinnedAppSettings);
        File.WriteAllText(ItemSettings, "");
        Directory.CreateDirectory(Bin);

        Uninstallation.ClearSettings();

        Assert.False(Settings.UseBetas);
        Assert.False(InstallationSettings.ShowedWelcomeScreen);
        Assert.False(File.Exists(ItemSettings));
        Assert.True(Directory.Exists(Bin));
    }

    [Fact]
    public void TheRecycleBinJumpListIsSetToRunTheLauncherAboveTheExe()
    {
        using (InstalledLayout Layout = new InstalledLayout())
        {
            Layout.Run("/setrecyclebinjumplist");
            var Info = new ProcessStartInfo("xprop", "-id " + Win32.FindWindow("Shell_TrayWnd", null) + " TaskbarDock::RecycleBinJumpList") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process Xprop = Process.Start(Info))
                Assert.Contains("\\t" + Layout.Launcher + "\\t", Xprop.StandardOutput.ReadToEnd());
        }
    }

    [Fact]
    public void RegisterAndUnregisterRelaunchAsTheirSecondSwitchAndAddAndRemoveTheStartupEntry()
    {
        using (InstalledLayout Layout = new InstalledLayout())
        {
            string StartupLink = InstallationSettings.StartupLinkPath;
            Layout.Run("/register");
            Assert.Equal("\"" + Layout.Launcher + "\" /startup", RegistryUtils.LoadLM(RunKey, "Bins", ""));
            Assert.True(File.Exists(StartupLink));
            Layout.Run("/unregister");
            Assert.Equal("", RegistryUtils.LoadLM(RunKey, "Bins", ""));
            Assert.False(File.Exists(StartupLink));
        }
    }

    [Fact]
    public void InstallMarksTheSessionAndRecordsTheInstallationAndUninstallEndsTheSession()
    {
        KeepingMachineState(() =>
        {
            Win32.GlobalAddAtom("TaskbarDock::Uninstalled");
            using (InstalledLayout Layout = new InstalledLayout())
            {
                Layout.Run("/install2");
                Assert.NotEqual(0, Win32.GlobalFindAtom("TaskbarDock::InstalledThisSession"));
                Assert.Equal(0, Win32.GlobalFindAtom("TaskbarDock::Uninstalled"));
                Assert.NotEqual(DateTime.MinValue, Settings.DateInstalled);
                Assert.NotEqual("", Settings.InstallKey);
                Assert.True(Settings.StartMenuEntryCreated);
                // Mono gives no Startup or Programs folder: the links go where Windows lays them out
                // under the roaming application data, not into the program folder. Each carries the
                // program's model ID; a link made without one has none.
                string Programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft/Windows/Start Menu/Programs");
                string[] Links = { InstallationSettings.StartupLinkPath, Installation.StartMenuLinkPath };
                Assert.Equal(new[] { Programs + "/Startup/Bins.lnk", Programs + "/Bins.lnk" }, Links);
                foreach (string Link in Links)
                {
                    TaskbarDock.ShellUtils.Link Loaded = TaskbarDock.ShellUtils.LinkUtils.LoadLink(Link);
                    Assert.Equal(Layout.Launcher, Loaded.TargetPathResolved);
                    Assert.Equal(IDs.ModelID, Loaded.TargetModelID);
                }
                Assert.Empty(Directory.GetFiles(Layout.App, "*.lnk"));
                string Plain = Path.Combine(Layout.Base, "Plain.lnk");
                ShellLinks.CreateLinkBasic_WithModelID(Plain, Layout.Launcher, Layout.Base, "", "");
                Assert.Equal("", TaskbarDock.ShellUtils.LinkUtils.GetLinkTargetFromDragDrop(Plain).ModelID);

                // /uninstall2 ends by restarting Explorer (checked in ServiceProcessTests); the shared
                // taskbar's restart helper is held back, so that the other tests keep their taskbar.
                IntPtr Helper = Win32.FindWindow_NoName("ExplorerRestart", IntPtr.Zero);
                Win32.SetProp(Helper, "TaskbarDock::ExplorerRestart::SignalWindow", IntPtr.Zero);
                Layout.Run("/uninstall2");
                Win32.SetProp(Helper, "TaskbarDock::ExplorerRestart::SignalWindow", (IntPtr)1);
                Assert.NotEqual(0, Win32.GlobalFindAtom("TaskbarDock::Uninstalled"));
                Assert.Equal("", RegistryUtils.LoadLM(RunKey, "Bins", ""));
                Assert.False(File.Exists(Links[0]) || File.Exists(Links[1]));
            }
        });
    }

    [Fact]
    public void FixPermissionsGivesBackWriteAccessToAFolderOfTheDataFolderThatWasMadeReadOnly()
    {
        string Locked = Path.Combine(Directories.BinnyAppData, "Locked");
        Directory.CreateDirectory(Locked);
        File.SetAttributes(Locked, FileAttributes.ReadOnly);
        Installation.ResetDataFolderPermissions();
        var Info = new ProcessStartInfo("stat", "-c %A \"" + Locked + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process Stat = Process.Start(Info))
            Assert.StartsWith("drwx", Stat.StandardOutput.ReadToEnd());
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string Name);
    [DllImport("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow(IntPtr Display);
    [DllImport("libX11.so.6")]
    private static extern int XWarpPointer(IntPtr Display, IntPtr Source, IntPtr Destination, int SourceX, int SourceY, uint SourceWidth, uint SourceHeight, int X, int Y);
    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr Display);

    /// <summary>
    /// Moves the pointer, as the user would, so the stand-in taskbar sees it come or go.
    /// </summary>
    private static void MovePointer(int X, int Y)
    {
        IntPtr Display = XOpenDisplay(null);
        XWarpPointer(Display, IntPtr.Zero, XDefaultRootWindow(Display), 0, 0, 0, 0, X, Y);
        XCloseDisplay(Display);
    }

    [Fact]
    public void UsageIsCountedFromTheTaskbarSavedByTheUpdateCheckAndAnEarlierDayWaitsAsThePreviousPostData()
    {
        UsageData Earlier = new UsageData();
        Earlier.Date = "1/1/2000";
        Earlier.NBinsOpened = 4;
        RegistryUtils.SaveCU(Registry.Binny_Settings, "TodaysData", Earlier.ToString(false));

        // Started on the shell's UI thread, as LocalServices starts it in the service.
        ShellIntegrationInterface.InvokeUI(new MethodInvoker(UsageStatsService.Start));
        Settings.TodaysData.NBinOpenSessions += 2;
        Win32.Rect Tray = new Win32.Rect(0, 0, 0, 0);
        Win32.GetWindowRect(Win32.FindWindow("Shell_TrayWnd", null), ref Tray);
        MovePointer(Tray.right - 20, Tray.top + 10);
        Assert.True(StandInTaskbar.WaitFor(() => ((UsageData)Settings.TodaysData).TMouseInTaskbar > 0));
        // A press on the Show desktop strip at the taskbar's far end is an Aero Peek click, one on
        // the bar elsewhere a taskbar click.
        StandInTaskbar.Xdotool("mousemove " + (Tray.right - 3) + " " + (Tray.top + 10) + " mousedown 1");
        Assert.True(StandInTaskbar.WaitFor(() => ((UsageData)Settings.TodaysData).NAeroPeekClicks == 1));
        StandInTaskbar.Xdotool("mouseup 1");
        Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.Taskbar.Pressed == TaskbarIntegration.PressedStatus.None));
        StandInTaskbar.Xdotool("mousemove " + Tray.right / 2 + " " + (Tray.top + 10) + " mousedown 1");
        Assert.True(StandInTaskbar.WaitFor(() => ((UsageData)Settings.TodaysData).NTaskbarClicks == 1));
        StandInTaskbar.Xdotool("mouseup 1");
        MovePointer(Tray.right / 2, Tray.top / 2);
        // What the update check timers call: the service saves the day's usage, then relaunches
        // its exe to check (here the test runner, whose complaint about /checkforupdates shows in
        // the output).
        Settings.AutoCheckForUpdates = true;
        Settings.LastSuccessfulUpdateCheck = DateTime.MinValue;
        Settings.LastUpdateCheck = DateTime.MinValue;
        UpdateChecking.PerformUpdateCheck(false);

        Assert.Equal(4u, SavedUsage("PreviousPostData").NBinsOpened);
        UsageData Today = SavedUsage("TodaysData");
        Assert.Equal(DateTime.Today.Month + "/" + DateTime.Today.Day + "/" + DateTime.Today.Year, Today.Date);
        Assert.Equal(2u, Today.NBinOpenSessions);
        Assert.Equal(0u, Today.NBinsOpened);
        Assert.Equal(1u, Today.NAeroPeekClicks);
        Assert.Equal(1u, Today.NTaskbarClicks);
        Assert.True(Today.TMouseInTaskbar > 0 && Today.TActive >= Today.TMouseInTaskbar);

        UsageStatsService.ClearPreviousPostData();
        Assert.Equal("", RegistryUtils.LoadCU(Registry.Binny_Settings, "PreviousPostData", ""));
    }

    [Fact]
    public void FeedbackAndSurveyAreAskedOnceEachSomeDaysAfterInstallationWhenReady()
    {
        KeepingMachineState(() =>
        {
            ShellIntegrationInterface.TaskbarItem.IsReady = true;
            Settings.FeedbackDialogShown = 0;
            Settings.SurveyDialogShown = 0;
            try
            {
                Settings.DateInstalled = DateTime.Now.AddDays(-3);
                Assert.False(FeedbackSoliciting.IsDue());
                Settings.DateInstalled = DateTime.Now.AddDays(-10);
                Assert.True(FeedbackSoliciting.IsDue());
                Assert.False(SurveySoliciting.IsDue());
                Settings.DateInstalled = DateTime.Now.AddDays(-40);
                Assert.True(SurveySoliciting.IsDue());

                Settings.FeedbackDialogShown = 1;
                Settings.SurveyDialogShown = 1;
                Assert.False(FeedbackSoliciting.IsDue());
                Assert.False(SurveySoliciting.IsDue());

                Settings.FeedbackDialogShown = 0;
                ShellIntegrationInterface.TaskbarItem.IsReady = false;
                Assert.False(FeedbackSoliciting.IsDue());
            }
            finally
            {
                ShellIntegrationInterface.TaskbarItem.IsReady = false;
            }
        });
    }

    [Fact]
    public void TheAskingDialogShownAsTheTimerShowsItClosesOnNotNow()
    {
        SolicitingDialog Dialog = null;
        ShellIntegrationInterface.InvokeUI(new MethodInvoker(() =>
        {
            Dialog = new SolicitingDialog(null, "Heading", "Message", "Open", "http://localhost/");
            Dialog.Show();
            Dialog.Controls.OfType<Button>().First(Item => Item.Text == "Not now").PerformClick();
        }));
        Assert.True(Dialog.IsDisposed);
    }

    private class InstallerWindow : Form
    {
        public int LastMessage = 0;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg >= Win32.WM_USER + 3210 && m.Msg <= Win32.WM_USER + 3211) LastMessage = m.Msg;
            base.WndProc(ref m);
        }
    }

    [Fact]
    public void AWelcomedUserGetsTheInstallerClosedWithItsCompletionMessage()
    {
        InstallerWindow Installer = null;
        new Thread(() =>
        {
            Installer = new InstallerWindow();
            Win32.SetProp(Installer.Handle, "TaskbarDock::InstallationWindow", (IntPtr)1);
            Application.Run();
        }) { IsBackground = true }.Start();
        Assert.True(StandInTaskbar.WaitFor(() => Installer != null && Installer.IsHandleCreated));

        InstallationSettings.ShowedWelcomeScreen = true;
        TaskbarDockUI.Services.WelcomeScreenDisplay.Service.Start();
        Assert.True(StandInTaskbar.WaitFor(() => Installer.LastMessage == Win32.WM_USER + 3211));
        Installer.Invoke(new MethodInvoker(() => Installer.Dispose()));
    }

    [Fact]
    public void TurningBetasOffFromTheTrayMenuResetsTheUpdateChecks()
    {
        Settings.UseBetas = true;
        Settings.LastUpdateCheck = DateTime.Now;
        Settings.AutoCheckForUpdates = false;
        TrayIcon Icon = new TrayIcon();
        try
        {
            // The menu is rebuilt for the ready state when readiness changes.
            ShellIntegrationInterface.TaskbarItem.IsReady = true;
            NotifyIcon Systray = (NotifyIcon)typeof(TrayIcon).GetField("SystrayIcon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Icon);
            MenuItem Updates = Systray.ContextMenu.MenuItems.Cast<MenuItem>().First(Item => Item.Text == "Updates");
            Updates.MenuItems.Cast<MenuItem>().First(Item => Item.Text == "Enable beta versions").PerformClick();

            Assert.False(Settings.UseBetas);
            Assert.Equal(DateTime.MinValue, Settings.LastUpdateCheck);
            Assert.True(Settings.AutoCheckForUpdates);
        }
        finally
        {
            Icon.Dispose();
            ShellIntegrationInterface.TaskbarItem.IsReady = false;
        }
    }
}
