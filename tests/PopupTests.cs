using System;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDock.ShellIntegration;
using Xunit;

[Collection("Taskbar")]
public class PopupTests
{
    public PopupTests(StandInTaskbar Taskbar) { }

    [Fact]
    public void ThePlusIconIsPublishedOnTheTaskbarAndShownAtTheTopRightOfTheStartButtonOnlyWhenItsSettingIsOn()
    {
        Settings.ShowPlusButton = false;
        ShellIntegrationInterface.InvokeUI(new MethodInvoker(TaskbarDockUI.Services.PlusIcon.Create));
        Assert.Equal(IntPtr.Zero, Win32.GetProp(Win32.FindWindow("Shell_TrayWnd", ""), "TaskbarDock::PlusIcon::hwnd"));
        Settings.ShowPlusButton = true;
        ShellIntegrationInterface.InvokeUI(new MethodInvoker(TaskbarDockUI.Services.PlusIcon.Create));
        IntPtr Icon = ShellIntegrationInterface.Taskbar.PlusIconHandle;
        Win32.Rect Start = new Win32.Rect(), Bounds = new Win32.Rect();
        Win32.GetWindowRect(Win32.FindWindow("Button", "Start"), ref Start);
        Assert.True(StandInTaskbar.WaitFor(() => Win32.IsWindowVisible(Icon) && Win32.GetWindowRect(Icon, ref Bounds) && Bounds.right == Start.right && Bounds.top == Start.top));
    }

    [Fact]
    public void WhileTheTaskbarBlocksItsMouseForADragAMessageShowsAboveThePointerUntilTheButtonIsReleased()
    {
        const string Message = "Drop on a pinned button to add it to that button's bin";
        StandInTaskbar.Xdotool("mousemove 300 100 mousedown 1");
        try
        {
            Win32.PostMessage(Listener.LocalHost.Handle, NotificationMessages.Taskbar.TaskbarMouseMessageBlockingEnabled, IntPtr.Zero, IntPtr.Zero);
            Win32.Rect Bounds = new Win32.Rect();
            Assert.True(StandInTaskbar.WaitFor(() => Win32.IsWindowVisible(Win32.FindWindow(null, Message)) && Win32.GetWindowRect(Win32.FindWindow(null, Message), ref Bounds)));
            Assert.True(Bounds.bottom <= 100 && Bounds.left < 300 && Bounds.right > 300);
            Assert.False(StandInTaskbar.WaitFor(() => Win32.FindWindow(null, Message) == IntPtr.Zero, 1000));
        }
        finally
        {
            StandInTaskbar.Xdotool("mouseup 1");
        }
        Assert.True(StandInTaskbar.WaitFor(() => Win32.FindWindow(null, Message) == IntPtr.Zero));
    }
}
