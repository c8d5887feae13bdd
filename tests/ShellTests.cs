using System;
using System.IO;
using System.Linq;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDockUI.Services;
using TaskbarDockUI.Services.Activation;
using Xunit;

[Collection("Taskbar")]
public class ShellTests
{
    private readonly StandInTaskbar Taskbar;
    public ShellTests(StandInTaskbar Taskbar) { this.Taskbar = Taskbar; }

    [Fact]
    public void TaskbarListFollowsTheTaskbarsButtons()
    {
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, ShellIntegrationInterface.TaskbarList.Items.Select(Item => Item.Title));
        Assert.False(ShellIntegrationInterface.TaskbarList.FindItem("Beta").IsRunning);
        Assert.True(ShellIntegrationInterface.TaskbarList.FindItem("Gamma").IsRunning);
        Assert.True(ShellIntegrationInterface.TaskbarList.FindItem("Alpha").Bounds.Width > 0);
        Assert.False(ShellIntegrationInterface.TaskbarList.FindItem("Alpha").PinnedLink.Equals(new TaskbarLink("", "", "", null)));

        File.AppendAllText(Taskbar.ButtonsFile, "Delta\t\t1\n");
        Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Delta") != null));
        File.WriteAllText(Taskbar.ButtonsFile, "Alpha\t\t1\nBeta\t\t0\nGamma\t\t1\n");
        Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.Items.Count == 3));
    }

    [Fact]
    public void DisableAndEnableSetAndClearTheSessionAtom()
    {
        StartupFlags.ArgumentsCombined = "";
        Assert.True(StartupFlags.ProcessStartupFlags(new[] { "/disable" }));
        Assert.NotEqual(0, Win32.GlobalFindAtom("TaskbarDock::Disabled"));
        StartupFlags.ArgumentsCombined = "";
        Assert.True(StartupFlags.ProcessStartupFlags(new[] { "/enable" }));
        Assert.Equal(0, Win32.GlobalFindAtom("TaskbarDock::Disabled"));
    }

    [Fact]
    public void DraggingAButtonOverTheNextMarksItDragHoveredAndShowsTheDropMessageUntilReleased()
    {
        const string Message = "Drop on a pinned button to add it to that button's bin";
        // Started on the shell's UI thread, as LocalServices starts it; it follows the buttons added after.
        ShellIntegrationInterface.InvokeUI(new Action(TaskbarDockUI.Services.TaskbarDragHoverDetection.Service.Start));
        File.AppendAllText(Taskbar.ButtonsFile, "Dragged\t\t1\nTarget\t\t1\n");
        try
        {
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Target") != null));
            var Dragged = ShellIntegrationInterface.TaskbarList.FindItem("Dragged");
            var Target = ShellIntegrationInterface.TaskbarList.FindItem("Target");
            int X = (Dragged.AbsoluteBounds.Left + Dragged.AbsoluteBounds.Right) / 2, Y = (Dragged.AbsoluteBounds.Top + Dragged.AbsoluteBounds.Bottom) / 2;
            StandInTaskbar.Xdotool("mousemove " + X + " " + Y);
            Assert.True(StandInTaskbar.WaitFor(() => Dragged.IsMouseover));

            // Half a button and a little to the right, over the next one.
            StandInTaskbar.Xdotool("mousedown 1");
            int PointerX = X + Dragged.AbsoluteBounds.Width / 2 + 5;
            StandInTaskbar.Xdotool("mousemove " + PointerX + " " + Y);
            Assert.True(StandInTaskbar.WaitFor(() => Target.IsDraggingHovered));
            Assert.True(Dragged.IsDragging);
            // The taskbar blocks its mouse for the drag: the message shows just above the pointer
            // while the button is held.
            Win32.Rect Notice = new Win32.Rect();
            Assert.True(StandInTaskbar.WaitFor(() => Win32.IsWindowVisible(Win32.FindWindow(null, Message)) && Win32.GetWindowRect(Win32.FindWindow(null, Message), ref Notice)));
            Assert.True(Notice.bottom <= Y && Notice.left < PointerX && Notice.right > PointerX);
            Assert.False(StandInTaskbar.WaitFor(() => Win32.FindWindow(null, Message) == IntPtr.Zero, 1000));

            StandInTaskbar.Xdotool("mouseup 1");
            Assert.True(StandInTaskbar.WaitFor(() => !Target.IsDraggingHovered && !Dragged.IsDragging && Win32.FindWindow(null, Message) == IntPtr.Zero));
        }
        finally
        {
            File.WriteAllText(Taskbar.ButtonsFile, "Alpha\t\t1\nBeta\t\t0\nGamma\t\t1\n");
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.Items.Count == 3));
        }
    }
}

public class IntegrityTests
{
    [Fact]
    public void TheBuiltExeVerifiesAndAChangedCopyDoesNot()
    {
        string Exe = Path.Combine(StandInTaskbar.Root, "TaskbarDockUI/bin/Release/net48/TaskbarDockUI.exe");
        Assert.True(WinTrust.VerifyEmbeddedSignature(Exe));
        Assert.Equal(WinTrust.WinVerifyTrustResult.Success, WinTrust.LastWinTrustResult);

        string Copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Exe, Copy);
        File.Copy(Exe + ".sha256", Copy + ".sha256");
        File.AppendAllText(Copy, "changed");
        Assert.False(WinTrust.VerifyEmbeddedSignature(Copy));
        Assert.NotEqual(WinTrust.WinVerifyTrustResult.Success, WinTrust.LastWinTrustResult);
    }
}
