using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TaskbarDock
{
    /// <summary>
    /// The taskbar's pinned links, the bins of links kept for pinned buttons, and the windows
    /// running under a button.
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

        public static void Start(bool Param) { throw new NotImplementedException("issue 4"); }
        public static void Stop() { throw new NotImplementedException("issue 4"); }
        public static void StartHooks(bool Param) { throw new NotImplementedException("issue 4"); }
        public static void StopHooks() { throw new NotImplementedException("issue 4"); }
        public static void SyncData() { throw new NotImplementedException("issue 4"); }
        public static void SyncDataAsync() { throw new NotImplementedException("issue 4"); }
        public static List<string> GetPinnedLinkNames() { throw new NotImplementedException("issue 4"); }
        public static string GetPinnedLink(string Title) { throw new NotImplementedException("issue 4"); }
        public static string GetPinnedLinkID(string Title) { throw new NotImplementedException("issue 4"); }
        public static List<string> GetBinnedLinks(string Title) { throw new NotImplementedException("issue 4"); }
        public static bool IsAppPinned(string Title) { throw new NotImplementedException("issue 4"); }
        public static string GetBinnedWindowLinkPath(string Title, IntPtr hwnd) { throw new NotImplementedException("issue 4"); }
        public static List<string> GetPinnedItemRunningLinks(string Title, List<string> ChildWindows, out List<IntPtr> OpenWindowHandles) { throw new NotImplementedException("issue 4"); }
        public static List<PinnedWindowData> GetRunningWindowsInfo(string Title, List<string> ChildWindows) { throw new NotImplementedException("issue 4"); }
        public static string CreateRelaunchLink(string Title, List<string> ChildWindows) { throw new NotImplementedException("issue 4"); }
    }
}
