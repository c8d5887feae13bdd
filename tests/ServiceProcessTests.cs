using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The service exe started as a user starts it, on an X display of its own with a stand-in taskbar
/// there, so that its windows and atoms meet neither the other tests' taskbar nor their process.
/// </summary>
public sealed class ServiceProcessTests : IDisposable
{
    private readonly Process Xvfb;
    private readonly string Display;
    private readonly string ButtonsFile = Path.Combine(Path.GetTempPath(), "service-buttons-" + Guid.NewGuid().ToString("N") + ".txt");
    private Process Explorer, Service;

    public ServiceProcessTests()
    {
        Xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x800x24") { UseShellExecute = false, RedirectStandardOutput = true });
        Display = ":" + Xvfb.StandardOutput.ReadLine().Trim();
        File.WriteAllText(ButtonsFile, "Alpha\t\t1\n");
        Explorer = Run(Path.Combine(StandInTaskbar.Root, "stubs/lib/explorer"), "\"" + ButtonsFile + "\"");
    }

    private Process Run(string File, string Arguments, bool ReadOutput = false)
    {
        var Info = new ProcessStartInfo(File, Arguments) { UseShellExecute = false, RedirectStandardOutput = ReadOutput };
        Info.EnvironmentVariables["DISPLAY"] = Display;
        return Process.Start(Info);
    }

    private Process Exe(string Switches)
    {
        return Run("mono", "\"" + Path.Combine(StandInTaskbar.Root, "TaskbarDockUI/bin/Release/net48/TaskbarDockUI.exe") + "\" " + Switches);
    }

    private string Tool(string Name, string Arguments)
    {
        using (Process Q = Run(Name, Arguments, true))
        {
            string Output = Q.StandardOutput.ReadToEnd();
            Q.WaitForExit();
            return Output;
        }
    }

    private bool WindowNamed(string Pattern)
    {
        return Tool("xdotool", "search --name \"" + Pattern + "\"").Trim() != "";
    }

    /// <summary>
    /// Presses the key in the window of that name, focused first.
    /// </summary>
    private void Press(string Pattern, string Key)
    {
        Tool("xdotool", "search --name \"" + Pattern + "\" windowfocus --sync key " + Key);
    }

    /// <summary>
    /// Whether a process of this display runs the exe as the hook host (/elevatedhooks /run). It
    /// is started by another copy of the exe, so this test cannot wait on it as on a child.
    /// </summary>
    private bool HookHostRuns()
    {
        foreach (string Folder in Directory.GetDirectories("/proc").Where(F => Path.GetFileName(F).All(char.IsDigit)))
            try
            {
                if (File.ReadAllText(Folder + "/cmdline").Replace('\0', ' ').Contains("TaskbarDockUI.exe /elevatedhooks /run") && File.ReadAllText(Folder + "/environ").Contains("DISPLAY=" + Display + "\0"))
                    return true;
            }
            catch (IOException) { }
        return false;
    }

    /// <summary>
    /// Answers the unlock dialog, which the service shows without a licence or the xdotool commands
    /// (repeated until then) open, with Cancel and the notice after it with OK.
    /// </summary>
    private void CancelUnlock(string Opening = null)
    {
        Assert.True(StandInTaskbar.WaitFor(() => { if (Opening != null) Tool("xdotool", Opening); return StandInTaskbar.WaitFor(() => WindowNamed("^Enter Unlock Code")); }, 60000));
        Assert.True(StandInTaskbar.WaitFor(() => { Press("^Enter Unlock Code", "Escape"); return StandInTaskbar.WaitFor(() => WindowNamed("^Bins$"), 2000); }));
        Assert.True(StandInTaskbar.WaitFor(() => { Press("^Bins$", "Return"); return StandInTaskbar.WaitFor(() => !WindowNamed("^Enter Unlock Code|^Bins$"), 2000); }));
    }

    /// <summary>
    /// Starts the service and answers its unlock dialog.
    /// </summary>
    private void StartService()
    {
        Service = Exe("");
        CancelUnlock();
    }

    /// <summary>
    /// Starts the service, then runs /elevatedhooks, which returns once the tray window is up and
    /// has started the hook host.
    /// </summary>
    private void StartServiceAndHooks()
    {
        StartService();
        Assert.True(Exe("/elevatedhooks").WaitForExit(60000));
        Assert.True(StandInTaskbar.WaitFor(HookHostRuns));
        // Its tray icon shows 2.5 s after the tray window is up, docked in the taskbar's notification
        // area; an exit before that would leave it to show later.
        Assert.True(StandInTaskbar.WaitFor(() => Tool("xwininfo", "-root -tree").Contains("40x40+1228+0")));
        System.Threading.Thread.Sleep(2000);
        Assert.True(HookHostRuns() && !Service.HasExited);
    }

    [Fact]
    public void AfterInstallService2TheServiceStartsTheHookHostThroughTheScheduledTask()
    {
        Assert.True(Exe("/installservice2").WaitForExit(60000));
        try
        {
            StartService();
            Assert.True(StandInTaskbar.WaitFor(HookHostRuns, 60000));
        }
        finally
        {
            Assert.True(Exe("/uninstallservice2").WaitForExit(60000));
        }
    }

    [Fact]
    public void ExitFromTheCommandLineEndsTheRunningServiceAndItsHookHostAndDisablesTheSession()
    {
        StartServiceAndHooks();
        Assert.True(Exe("/exit").WaitForExit(30000));
        Assert.True(Service.WaitForExit(15000));
        Assert.True(StandInTaskbar.WaitFor(() => !HookHostRuns()));
        Assert.Matches("= [1-9]", Tool("xprop", "-root TaskbarDock::Disabled"));
    }

    [Fact]
    public void ClosingTheTaskbarEndsTheServiceAndItsHookHost()
    {
        StartServiceAndHooks();
        Explorer.Kill();
        Assert.True(Service.WaitForExit(15000));
        Assert.True(StandInTaskbar.WaitFor(() => !HookHostRuns()));
    }

    [Fact]
    public void TheTrayIconSitsInTheTaskbarAndItsUnlockItemAndADoubleClickOpenTheUnlockDialog()
    {
        StartService();
        // The icon docks left of Show desktop (1280 x 800 screen, 40 px bar, 12 px strip); its menu
        // opens with its lower right corner at the pointer, the unlock item at the bottom.
        CancelUnlock("mousemove 1248 780 click 3 sleep 1 mousemove 1208 768 click 1");
        CancelUnlock("mousemove 1248 780 click --repeat 2 --delay 80 1");
    }

    [Fact]
    public void RestartExplorerHasTheRestartHelperStartTheTaskbarAnew()
    {
        long Logged = File.Exists(TaskbarDock.Error.ErrorPath) ? new FileInfo(TaskbarDock.Error.ErrorPath).Length : 0;
        Assert.True(Exe("/restartexplorer").WaitForExit(60000));
        Assert.True(Explorer.WaitForExit(15000));
        string Pid = "";
        Assert.True(StandInTaskbar.WaitFor(() => (Pid = Tool("xdotool", "search --class \"^Shell_TrayWnd$\" getwindowpid").Trim()) != "" && Pid != Explorer.Id.ToString()));
        using (var Log = new FileStream(TaskbarDock.Error.ErrorPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            Log.Position = Logged;
            Assert.DoesNotContain("Unable to restart Explorer", new StreamReader(Log).ReadToEnd());
        }
    }

    public void Dispose()
    {
        foreach (Process P in new[] { Service, Explorer, Xvfb })
            if (P != null && !P.HasExited) P.Kill();
        File.Delete(ButtonsFile);
    }
}
