using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock.Constants;

namespace TaskbarDock
{
    /// <summary>
    /// The taskbar's pinned links (one .lnk per pinned button in PinnedLinksFolders.TaskbarPinnedApps,
    /// named after the button), the bins of links kept for pinned buttons (one folder per button
    /// under PinnedLinksFolders.BinnedApps) and the windows running under a button. The folders are
    /// polled on the UI thread; a change raises PinnedItemsChanged or BinnedItemsChanged.
    /// </summary>
    public static class AppIntegrationInterface
    {
        public class PinnedWindowData
        {
            public string AssociatedLink;
            public IntPtr Handle;
        }

        public static event MethodInvoker PinnedItemsChanged;
        public static event MethodInvoker BinnedItemsChanged;

        private static Timer SyncTimer;
        private static string PinnedState = null, BinnedState = null;

        /// <summary>
        /// Starts following the pinned and binned links; with Hooks, the hooks start too.
        /// </summary>
        public static void Start(bool Hooks)
        {
            if (SyncTimer == null)
            {
                SyncTimer = new Timer();
                SyncTimer.Interval = 1000;
                SyncTimer.Tick += delegate { SyncData(); };
                SyncTimer.Start();
            }
            if (Hooks) StartHooks(false);
            SyncData();
        }

        public static void Stop()
        {
            if (SyncTimer != null) SyncTimer.Dispose();
            SyncTimer = null;
            StopHooks();
        }

        private static bool HooksStarted;
        /// <summary>
        /// The hook host (/elevatedhooks /run) follows the links as the service does; on Windows the
        /// shell hooks would be installed here.
        /// </summary>
        public static void StartHooks(bool Param)
        {
            if (HooksStarted) return;
            HooksStarted = true;
            Start(false);
        }

        public static void StopHooks()
        {
            if (!HooksStarted) return;
            HooksStarted = false;
            Stop();
        }

        /// <summary>
        /// Compares the folders with what was seen last and raises the events for what changed; a
        /// change of the bins is also broadcast to other programs.
        /// </summary>
        public static void SyncData()
        {
            string NewPinned = string.Join("|", ListFiles(Directories.PinnedLinksFolders.TaskbarPinnedApps, "*.lnk"));
            string NewBinned = string.Join("|", ListFiles(Directories.PinnedLinksFolders.BinnedApps, "*.lnk", SearchOption.AllDirectories));
            bool PinnedChanged = PinnedState != null && PinnedState != NewPinned;
            bool BinnedChanged = BinnedState != null && BinnedState != NewBinned;
            PinnedState = NewPinned;
            BinnedState = NewBinned;
            if (PinnedChanged && PinnedItemsChanged != null) PinnedItemsChanged();
            if (BinnedChanged)
            {
                if (BinnedItemsChanged != null) BinnedItemsChanged();
                Win32.PostMessage(Win32.HWND_BROADCAST, Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);
            }
        }

        public static void SyncDataAsync()
        {
            Utils.QuickTimer(1, SyncData);
        }

        public static List<string> GetPinnedLinkNames()
        {
            return ListFiles(Directories.PinnedLinksFolders.TaskbarPinnedApps, "*.lnk").Select(Link => Path.GetFileNameWithoutExtension(Link)).ToList();
        }

        /// <summary>
        /// The pinned button's link, or "" when the button is not pinned.
        /// </summary>
        public static string GetPinnedLink(string Title)
        {
            string Link = Path.Combine(Directories.PinnedLinksFolders.TaskbarPinnedApps, Title + ".lnk");
            return File.Exists(Link) ? Link : "";
        }

        public static string GetPinnedLinkID(string Title)
        {
            string Link = GetPinnedLink(Title);
            return Link == "" ? "" : ShellUtils.LinkUtils.LoadLink(Link).TargetModelID;
        }

        public static bool IsAppPinned(string Title)
        {
            return GetPinnedLink(Title) != "";
        }

        /// <summary>
        /// The links in the button's bin folder, by name.
        /// </summary>
        public static List<string> GetBinnedLinks(string Title)
        {
            return ListFiles(Path.Combine(Directories.PinnedLinksFolders.BinnedApps, Title), "*.lnk");
        }

        /// <summary>
        /// The bin link whose program owns the window, or "" when none does.
        /// </summary>
        public static string GetBinnedWindowLinkPath(string Title, IntPtr hwnd)
        {
            return FindLinkOfWindow(GetBinnedLinks(Title), hwnd);
        }

        public static List<string> GetPinnedItemRunningLinks(string Title, List<string> ChildWindows, out List<IntPtr> OpenWindowHandles)
        {
            List<PinnedWindowData> Windows = GetRunningWindowsInfo(Title, ChildWindows);
            OpenWindowHandles = Windows.Select(Window => Window.Handle).ToList();
            return Windows.Select(Window => Window.AssociatedLink).Where(Link => Link != "").Distinct().ToList();
        }

        /// <summary>
        /// The top-level windows titled as the button's windows, each with the link (pinned or
        /// binned) that starts its program, or "" when none does.
        /// </summary>
        public static List<PinnedWindowData> GetRunningWindowsInfo(string Title, List<string> ChildWindows)
        {
            List<string> Links = GetBinnedLinks(Title);
            string Pinned = GetPinnedLink(Title);
            if (Pinned != "") Links.Insert(0, Pinned);
            List<PinnedWindowData> Result = new List<PinnedWindowData>();
            foreach (IntPtr hwnd in FindWindowsByTitle(ChildWindows))
                Result.Add(new PinnedWindowData { Handle = hwnd, AssociatedLink = FindLinkOfWindow(Links, hwnd) });
            return Result;
        }

        /// <summary>
        /// A link under Directories.AutoGeneratedLinks that starts the program of the button's first
        /// window again; "" when there is no such window.
        /// </summary>
        public static string CreateRelaunchLink(string Title, List<string> ChildWindows)
        {
            foreach (IntPtr hwnd in FindWindowsByTitle(ChildWindows))
            {
                string Program = NativeMethods.GetWindowProcessPath(hwnd);
                if (Program == "") continue;
                Directory.CreateDirectory(Directories.AutoGeneratedLinks);
                string Link = Path.Combine(Directories.AutoGeneratedLinks, Path.GetFileNameWithoutExtension(Program) + ".lnk");
                ShellLinks.CreateLinkBasic_WithModelID(Link, Program, Path.GetDirectoryName(Program), "", "");
                return Link;
            }
            return "";
        }

        private static List<string> ListFiles(string Folder, string Pattern, SearchOption Option = SearchOption.TopDirectoryOnly)
        {
            if (!Directory.Exists(Folder)) return new List<string>();
            List<string> Files = Directory.GetFiles(Folder, Pattern, Option).ToList();
            Files.Sort(StringComparer.OrdinalIgnoreCase);
            return Files;
        }

        private static List<IntPtr> FindWindowsByTitle(List<string> Titles)
        {
            List<IntPtr> Result = new List<IntPtr>();
            Win32.EnumWindows(delegate(IntPtr hwnd, IntPtr lParam)
            {
                if (Titles.Contains(Win32.GetWindowText(hwnd))) Result.Add(hwnd);
                return true;
            }, IntPtr.Zero);
            return Result;
        }

        private static string FindLinkOfWindow(List<string> Links, IntPtr hwnd)
        {
            string Program = NativeMethods.GetWindowProcessPath(hwnd);
            if (Program == "") return "";
            foreach (string Link in Links)
                if (string.Equals(ShellUtils.LinkUtils.LoadLink(Link).TargetPathResolved, Program, StringComparison.OrdinalIgnoreCase)) return Link;
            return "";
        }
    }
}
