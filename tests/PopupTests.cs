using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using RenvaVex.Common;
using RenvaVex.Common.Skinning;
using TaskbarDock;
using Xunit;

[Collection("Taskbar")]
public class PopupTests
{
    private readonly StandInTaskbar Taskbar;
    public PopupTests(StandInTaskbar Taskbar) { this.Taskbar = Taskbar; }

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

        // The taskbar takes it along to the top of the screen.
        File.AppendAllText(Taskbar.ButtonsFile, "@top\n");
        try
        {
            Assert.True(StandInTaskbar.WaitFor(() => Win32.GetWindowRect(Icon, ref Bounds) && Bounds.top == 0 && Bounds.right == Start.right));
        }
        finally
        {
            File.WriteAllText(Taskbar.ButtonsFile, "Alpha\t\t1\nBeta\t\t0\nGamma\t\t1\n");
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.Taskbar.Edge == DockStyle.Bottom));
        }
    }

    [Fact]
    public void TheScreenAreaFrozenWhileAPopupResizesIsReleasedShortlyAfterDisable()
    {
        ScreenFreezer Freezer = null;
        ShellIntegrationInterface.InvokeUI(new MethodInvoker(() =>
        {
            Freezer = new ScreenFreezer();
            Freezer.Enable(null, new Rectangle(0, 0, 40, 40));
        }));
        try
        {
            Assert.True(Freezer.Visible);
            ShellIntegrationInterface.InvokeUI(new MethodInvoker(Freezer.Disable));
            Assert.True(StandInTaskbar.WaitFor(() => !Freezer.Visible, 2000));
        }
        finally
        {
            ShellIntegrationInterface.InvokeUI(new MethodInvoker(Freezer.Close));
        }
    }
}
