using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TaskbarDock;
using TaskbarDock.Constants;
using TaskbarDockUI.Services;
using Xunit;

[Collection("Taskbar")]
public class BinTests
{
    private readonly StandInTaskbar Taskbar;
    public BinTests(StandInTaskbar Taskbar) { this.Taskbar = Taskbar; }

    private static string MakeLink(string Folder, string Name, string Target = "/usr/bin/env")
    {
        Directory.CreateDirectory(Folder);
        string Link = Path.Combine(Folder, Name + ".lnk");
        ShellLinks.CreateLinkBasic_WithModelID(Link, Target, "/usr/bin", "", "");
        return Link;
    }

    private static bool ScreenShows(System.Drawing.Rectangle Area, System.Drawing.Color Colour)
    {
        using (var Shot = new System.Drawing.Bitmap(Area.Width, Area.Height))
        {
            using (var Graphics = System.Drawing.Graphics.FromImage(Shot)) Graphics.CopyFromScreen(Area.Location, System.Drawing.Point.Empty, Area.Size);
            for (int X = 0; X < Area.Width; X++)
                for (int Y = 0; Y < Area.Height; Y++)
                    if (Shot.GetPixel(X, Y).ToArgb() == Colour.ToArgb()) return true;
        }
        return false;
    }

    private static MethodInvoker SettingsChanged { get { return (MethodInvoker)typeof(ShellIntegrationInterface.Taskbar).GetField("SettingsChanged", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); } }

    private static int GroupIconsOf(ShellIntegrationInterface.TaskbarItem Item)
    {
        int Count = 0;
        foreach (Delegate Handler in SettingsChanged.GetInvocationList())
            if (Handler.Target != null && Handler.Target.GetType().Name == "SuperIcon4" && Handler.Target.GetType().GetField("Item", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Handler.Target) == Item) Count++;
        return Count;
    }

    [Fact]
    public void APinnedButtonWithABinGetsACompositeIconOnlyBehindTheLicenceGateThatFollowsTheStyleAndGoesWithTheButton()
    {
        string Bin = Path.Combine(Directories.PinnedLinksFolders.BinnedApps, "Gamma");
        foreach (System.Drawing.Color Colour in new[] { System.Drawing.Color.Red, System.Drawing.Color.Lime, System.Drawing.Color.Blue })
        {
            // A link to a picture shows that picture as its icon.
            string Picture = Path.Combine(Path.GetTempPath(), Colour.Name + ".png");
            using (var Image = new System.Drawing.Bitmap(32, 32))
            {
                using (var Graphics = System.Drawing.Graphics.FromImage(Image)) Graphics.Clear(Colour);
                Image.Save(Picture, System.Drawing.Imaging.ImageFormat.Png);
            }
            MakeLink(Bin, Colour.Name, Picture);
        }
        string PinnedLink = MakeLink(Directories.PinnedLinksFolders.TaskbarPinnedApps, "Gamma");
        string IconFile = Path.Combine(Directories.SettingsFolders.TaskbarPinnedAppIcons, "Gamma.png");
        try
        {
            ShellIntegrationInterface.InvokeUI(new Action(() => { AppIntegrationInterface.SyncData(); TaskbarDockUI.Services.GroupIcons.Service.Start(); }));
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Gamma").IsPinned));
            Assert.False(StandInTaskbar.WaitFor(() => File.Exists(IconFile), 2000));

            ShellIntegrationInterface.InvokeUI(new Action(() => ShellIntegrationInterface.TaskbarItem.IsReady = true));
            Assert.True(StandInTaskbar.WaitFor(() => File.Exists(IconFile)));
            // The taskbar is told, and draws the red link's icon on the button.
            System.Drawing.Rectangle Button = ShellIntegrationInterface.TaskbarList.FindItem("Gamma").AbsoluteBounds;
            Assert.True(StandInTaskbar.WaitFor(() => ScreenShows(Button, System.Drawing.Color.Red)));

            // Two style changes in quick succession, as a slider gives: the last one (the app's
            // own icon only) is drawn too.
            ShellIntegrationInterface.InvokeUI(new Action(() => { TaskbarDock.Settings.StyleIdle = 2; SettingsChanged(); TaskbarDock.Settings.StyleRunning = 0; SettingsChanged(); }));
            Assert.True(StandInTaskbar.WaitFor(() => !ScreenShows(Button, System.Drawing.Color.Red)));

            // The button goes: its group icon lets go of the taskbar's events.
            var Gamma = ShellIntegrationInterface.TaskbarList.FindItem("Gamma");
            Assert.NotEqual(0, GroupIconsOf(Gamma));
            File.WriteAllText(Taskbar.ButtonsFile, "Alpha\t\t1\nBeta\t\t0\n");
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Gamma") == null));
            Assert.True(StandInTaskbar.WaitFor(() => GroupIconsOf(Gamma) == 0));
        }
        finally
        {
            ShellIntegrationInterface.InvokeUI(new Action(() => ShellIntegrationInterface.TaskbarItem.IsReady = false));
            TaskbarDock.Settings.StyleIdle = 1;
            TaskbarDock.Settings.StyleRunning = 3;
            File.Delete(PinnedLink);
            Directory.Delete(Bin, true);
            File.WriteAllText(Taskbar.ButtonsFile, "Alpha\t\t1\nBeta\t\t0\nGamma\t\t1\n");
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Gamma") != null));
        }
    }

    [Fact]
    public void StaleBinFoldersAreDeletedAndThoseOfPinnedOrPresentButtonsKept()
    {
        MakeLink(Directories.PinnedLinksFolders.TaskbarPinnedApps, "Pinned");
        foreach (string Name in new[] { "Alpha", "Pinned", "Stale" })
            Directory.CreateDirectory(Path.Combine(Directories.PinnedLinksFolders.BinnedApps, Name));

        typeof(Program).GetMethod("CleanBinFolders", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        Assert.True(Directory.Exists(Path.Combine(Directories.PinnedLinksFolders.BinnedApps, "Alpha")));
        Assert.True(Directory.Exists(Path.Combine(Directories.PinnedLinksFolders.BinnedApps, "Pinned")));
        Assert.False(Directory.Exists(Path.Combine(Directories.PinnedLinksFolders.BinnedApps, "Stale")));
        File.Delete(Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, "Pinned.lnk"));
    }

    [Fact]
    public void BinnedLinksArePinnedToTheTaskbarAndUnpinnedAgainOnTheTrayWindowsMessages()
    {
        string Bin = Path.Combine(Directories.PinnedLinksFolders.BinnedApps, "Alpha");
        MakeLink(Bin, "Tool");
        MakeLink(Bin, "Beta"); // has a button already: skipped
        TrayIcon TrayWindow = null;
        ShellIntegrationInterface.InvokeUI(new Action(() => TrayWindow = new TrayIcon()));
        IntPtr Tray = TrayWindow.Handle;
        try
        {
            RenvaVex.Common.Win32.PostMessage(Tray, RenvaVex.Common.Win32.RegisterWindowMessage("TaskbarDock.Action::PinBinnedLinks"), IntPtr.Zero, IntPtr.Zero);
            Assert.True(StandInTaskbar.WaitFor(() => Program.BinnedLinksRecentlyPinnedToTaskbar.Count > 0));
            Assert.Equal(new[] { Path.Combine(Bin, "Tool.lnk") }, Program.BinnedLinksRecentlyPinnedToTaskbar);
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Tool") != null));
            Assert.True(File.Exists(Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, "Tool.lnk")));

            RenvaVex.Common.Win32.PostMessage(Tray, RenvaVex.Common.Win32.RegisterWindowMessage("TaskbarDock.Action::UnPinBinnedLinks"), IntPtr.Zero, IntPtr.Zero);
            Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("Tool") == null));
            Assert.False(File.Exists(Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, "Tool.lnk")));
        }
        finally
        {
            // Gone again, so that no later "running copy" is found by the switches under test; its
            // icon too, docked in the stand-in taskbar, which Mono's finalizer could not undock.
            var Icon = (System.Windows.Forms.NotifyIcon)typeof(TrayIcon).GetField("SystrayIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(TrayWindow);
            ShellIntegrationInterface.InvokeUI(new Action(() => { Icon.Dispose(); TrayWindow.Dispose(); }));
            Directory.Delete(Bin, true);
        }
    }
}
