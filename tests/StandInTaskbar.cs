using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using Xunit;

/// <summary>
/// The stand-in taskbar (stubs/lib/explorer) with buttons from a file of the test's, and the
/// program's shell connection started on a UI thread of its own, as the service does.
/// </summary>
public sealed class StandInTaskbar : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public readonly string ButtonsFile = Path.Combine(Path.GetTempPath(), "buttons-" + Guid.NewGuid().ToString("N") + ".txt");
    private readonly Process Explorer;

    public StandInTaskbar()
    {
        File.WriteAllText(ButtonsFile, "Alpha\t\t1\nBeta\t\t0\nGamma\t\t1\n");
        Explorer = Process.Start(Path.Combine(Root, "stubs/lib/explorer"), "\"" + ButtonsFile + "\"");
        Assert.True(WaitFor(() => Win32.FindWindow("Shell_TrayWnd", null) != IntPtr.Zero));
        new Thread(() =>
        {
            ShellIntegrationInterface.Start();
            Application.Run();
        }) { IsBackground = true }.Start();
        Assert.True(WaitFor(() => ShellIntegrationInterface.TaskbarList.Items.Count == 3));
    }

    public static bool WaitFor(Func<bool> Condition, int Milliseconds = 10000)
    {
        for (Stopwatch Clock = Stopwatch.StartNew(); Clock.ElapsedMilliseconds < Milliseconds; Thread.Sleep(50))
            if (Condition()) return true;
        return Condition();
    }

    /// <summary>
    /// Runs xdotool with the arguments on the tests' display, to its end.
    /// </summary>
    public static void Xdotool(string Arguments)
    {
        Process.Start("xdotool", Arguments).WaitForExit();
    }

    public void Dispose()
    {
        if (!Explorer.HasExited) Explorer.Kill();
        File.Delete(ButtonsFile);
    }
}

[CollectionDefinition("Taskbar")]
public class TaskbarCollection : ICollectionFixture<StandInTaskbar> { }
