using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDock.API;
using TaskbarDock.Constants;
using TaskbarDockUI;
using Xunit;

[Collection("Taskbar")]
public class ExtensionTests
{
    private readonly StandInTaskbar Taskbar;
    public ExtensionTests(StandInTaskbar Taskbar) { this.Taskbar = Taskbar; }

    private static bool Started;

    /// <summary>
    /// The example extension and a DLL that is none beside the exe, then the extensions started, once.
    /// </summary>
    private static void StartExtensions()
    {
        if (Started) return;
        Started = true;
        File.Copy(Path.Combine(StandInTaskbar.Root, "tests/ExampleExtension/bin/Release/net48/ExampleExtension.dll"), Path.Combine(Utils.CurrentFolder, "ExampleExtension.dll"), true);
        File.WriteAllText(Path.Combine(Utils.CurrentFolder, "NotAnExtension.dll"), "no assembly");
        ExtensionsManager.Start();
    }

    /// <summary>
    /// Pinned buttons "XMessage" (the example's) and "Other" added to the stand-in taskbar; the
    /// XMessage item once its popups are made.
    /// </summary>
    private ShellIntegrationInterface.TaskbarItem AddPinnedButtons()
    {
        string Line = "";
        foreach (string Title in new[] { "XMessage", "Other" })
        {
            string Link = Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, Title + ".lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(Link));
            ShellLinks.CreateLinkBasic_WithModelID(Link, "/usr/bin/env", "/usr/bin", "", "");
            Line += Title + "\t" + Link + "\t0\n";
        }
        File.AppendAllText(Taskbar.ButtonsFile, Line);
        Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.FindItem("XMessage") != null && ShellIntegrationInterface.TaskbarList.FindItem("XMessage").GetAllPopups().Count == 1));
        return ShellIntegrationInterface.TaskbarList.FindItem("XMessage");
    }

    private void RemovePinnedButtons()
    {
        File.WriteAllText(Taskbar.ButtonsFile, "Alpha\t\t1\nBeta\t\t0\nGamma\t\t1\n");
        Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.TaskbarList.Items.Count == 3));
        foreach (string Title in new[] { "XMessage", "Other" })
            File.Delete(Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, Title + ".lnk"));
    }

    private static void MovePointer(int X, int Y)
    {
        StandInTaskbar.Xdotool("mousemove " + X + " " + Y);
    }

    private static Point Center(Rectangle Bounds)
    {
        return new Point((Bounds.Left + Bounds.Right) / 2, (Bounds.Top + Bounds.Bottom) / 2);
    }

    [Fact]
    public void OnlyTheExtensionDllBesideTheExeIsLoadedAndItAppliesToItsButtonAlone()
    {
        StartExtensions();
        var Loaded = (Dictionary<string, ITaskbarExtension>)typeof(ExtensionsManager).GetField("ExtensionsList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(new[] { "ExampleExtension.dll" }, Loaded.Keys.ToArray());
        try
        {
            var Item = AddPinnedButtons();
            Assert.Equal("ExampleFlyout", Item.GetAllPopups()[0].GetType().Name);
            Assert.Empty(ShellIntegrationInterface.TaskbarList.FindItem("Other").GetAllPopups());
            // The flyout as the item hands it out, not its bubble, removes it.
            ShellIntegrationInterface.InvokeUI(new Action(() => Item.RemovePopup(Item.GetAllPopups()[0])));
            Assert.Empty(Item.GetAllPopups());
        }
        finally
        {
            RemovePinnedButtons();
        }
    }

    [Fact]
    public void HoveringThePinnedButtonOpensItsFlyoutInAGlassBubbleOnTheScreenSideOfItAndLeavingClosesIt()
    {
        StartExtensions();
        ShellIntegrationInterface.TaskbarItem.IsReady = true;
        try
        {
            var Item = AddPinnedButtons();
            var Flyout = (Form)Item.GetAllPopups()[0];
            foreach (bool AtTop in new[] { false, true })
            {
                // The stand-in taskbar moves to the top of the screen on an "@top" line.
                if (AtTop) File.AppendAllText(Taskbar.ButtonsFile, "@top\n");
                Assert.True(StandInTaskbar.WaitFor(() => ShellIntegrationInterface.Taskbar.Edge == (AtTop ? DockStyle.Top : DockStyle.Bottom) && (Item.AbsoluteExactBounds.Top == 0) == AtTop));
                Point Button = Center(Item.AbsoluteExactBounds);
                MovePointer(Button.X, Button.Y);
                Assert.True(StandInTaskbar.WaitFor(() => Flyout.Visible && Flyout.Opacity == 1));

                // The bubble (the flyout's owner window) opens away from the taskbar's edge, centred
                // on the button, around the flyout.
                IntPtr Bubble = (IntPtr)(int)Win32.GetWindowLong(Flyout.Handle, unchecked((uint)-8));
                var Rect = new Win32.Rect();
                Win32.GetWindowRect(Bubble, ref Rect);
                Rectangle Bounds = Rectangle.FromLTRB(Rect.left, Rect.top, Rect.right, Rect.bottom);
                Assert.True(Win32.IsWindowVisible(Bubble));
                Assert.Equal(new Size(200, 100), Flyout.Size);
                if (AtTop) Assert.Equal(Item.AbsoluteExactBounds.Bottom, Bounds.Top);
                else Assert.Equal(Item.AbsoluteExactBounds.Top, Bounds.Bottom);
                Assert.InRange(Center(Bounds).X - Button.X, -1, 1);
                Assert.True(Bounds.Contains(Flyout.Bounds) && Bounds != Flyout.Bounds);

                MovePointer(Screen.PrimaryScreen.Bounds.Right - 5, Screen.PrimaryScreen.Bounds.Height / 2);
                Assert.True(StandInTaskbar.WaitFor(() => !Flyout.Visible && !Win32.IsWindowVisible(Bubble)));
            }
        }
        finally
        {
            ShellIntegrationInterface.TaskbarItem.IsReady = false;
            RemovePinnedButtons();
        }
    }

    [DllImport("libX11")] private static extern IntPtr XOpenDisplay(IntPtr Name);
    [DllImport("libX11")] private static extern IntPtr XDefaultRootWindow(IntPtr Display);
    [DllImport("libX11")] private static extern IntPtr XCreateSimpleWindow(IntPtr Display, IntPtr Parent, int X, int Y, uint Width, uint Height, uint Border, ulong BorderPixel, ulong Background);
    [DllImport("libX11")] private static extern IntPtr XInternAtom(IntPtr Display, string Name, bool OnlyIfExists);
    [DllImport("libX11")] private static extern int XSetSelectionOwner(IntPtr Display, IntPtr Selection, IntPtr Owner, IntPtr Time);
    [DllImport("libX11")] private static extern int XFlush(IntPtr Display);
    [DllImport("libX11")] private static extern int XCloseDisplay(IntPtr Display);

    [Fact]
    public void WhileAFlyoutIsActiveTheAeroPeekOffsetIsPostedToTheServerWindow()
    {
        StartExtensions();
        // Composition on: this test owns the compositing manager's selection, as a compositor would.
        IntPtr Display = XOpenDisplay(IntPtr.Zero);
        XSetSelectionOwner(Display, XInternAtom(Display, "_NET_WM_CM_S0", false), XCreateSimpleWindow(Display, XDefaultRootWindow(Display), 0, 0, 1, 1, 0, 0, 0), IntPtr.Zero);
        XFlush(Display);
        ShellIntegrationInterface.InvokeUI(new Action(TaskbarDockUI.Services.AeroPeekOffset.Service.Start));
        ShellIntegrationInterface.TaskbarItem.IsReady = true;
        IntPtr Server = Win32.FindWindow("TaskbarDockServer", "");
        try
        {
            Assert.True(DWM.IsCompositionEnabled);
            var Item = AddPinnedButtons();
            Point Button = Center(Item.AbsoluteExactBounds);
            MovePointer(Button.X, Button.Y);
            Assert.True(StandInTaskbar.WaitFor(() => Win32.GetProp(Server, "TaskbarDock::AeroPeekOffset") == (IntPtr)58));
            MovePointer(Screen.PrimaryScreen.Bounds.Right - 5, 5);
            Assert.True(StandInTaskbar.WaitFor(() => Win32.GetProp(Server, "TaskbarDock::AeroPeekOffset") == IntPtr.Zero));
        }
        finally
        {
            ShellIntegrationInterface.TaskbarItem.IsReady = false;
            XCloseDisplay(Display);
            RemovePinnedButtons();
        }
    }
}
