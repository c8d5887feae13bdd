using System;
using RenvaVex.Common;

namespace TaskbarDock
{
    /// <summary>
    /// Messages the shell side (the taskbar integration) posts to this program's listener window;
    /// registered by name, so both sides get the same ids.
    /// </summary>
    public static class NotificationMessages
    {
        public static class Initalization
        {
            public static readonly int TaskbarDockCreated = Win32.RegisterWindowMessage("TaskbarDock::TaskbarDockCreated");
            public static readonly int TaskbarDockUICreated = Win32.RegisterWindowMessage("TaskbarDock::TaskbarDockUICreated");
        }

        public static class AeroPeek
        {
            public static readonly int AeroPeekMouseoverChanged = Win32.RegisterWindowMessage("TaskbarDock::AeroPeekMouseoverChanged");
            public static readonly int AeroPeekOpacityChanged = Win32.RegisterWindowMessage("TaskbarDock::AeroPeekOpacityChanged");
        }

        public static class Taskbar
        {
            public static readonly int TaskbarBoundsChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarBoundsChanged");
            public static readonly int TaskbarDraggingChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarDraggingChanged");
            public static readonly int TaskbarListBoundsChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListBoundsChanged");
            public static readonly int TaskbarMouseoverChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarMouseoverChanged");
            public static readonly int TaskbarPressedChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarPressedChanged");
            public static readonly int TaskbarMouseMessageBlockingEnabled = Win32.RegisterWindowMessage("TaskbarDock::TaskbarMouseMessageBlockingEnabled");
            public static readonly int HotkeyChordLaunched = Win32.RegisterWindowMessage("TaskbarDock::HotkeyChordLaunched");
            public static readonly int HotkeyShowBin = Win32.RegisterWindowMessage("TaskbarDock::HotkeyShowBin");
            public static readonly int NotifyStatAction = Win32.RegisterWindowMessage("TaskbarDock::NotifyStatAction");
            public static readonly int OverlayIconChanged = Win32.RegisterWindowMessage("TaskbarDock::OverlayIconChanged");
            /// <summary>
            /// Set in wParam of the mouse messages this program posts to the taskbar, so the shell side
            /// can tell them from real input.
            /// </summary>
            public static readonly IntPtr MK_INJECTED = (IntPtr)0x8000;
        }

        public static class TaskbarList
        {
            public static readonly int TaskbarListContentsChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListContentsChanged");
            public static readonly int TaskbarListImportantContentsChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListImportantContentsChanged");
            public static readonly int TaskbarListImportantContentsRunningChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListImportantContentsRunningChanged");
            public static readonly int TaskbarListMouseoverItemChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListMouseoverItemChanged");
            public static readonly int TaskbarListSaveToRegistry = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListSaveToRegistry");
        }

        public static class TaskbarListIcons
        {
            public static readonly int TaskbarListIconsSizeChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListIconsSizeChanged");
            public static readonly int TaskbarListIconsCacheReset = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListIconsCacheReset");
            public static readonly int TaskbarIconDrawn = Win32.RegisterWindowMessage("TaskbarDock::TaskbarIconDrawn");
            public static readonly int TaskbarIconDrawn_ProcessQueue = Win32.RegisterWindowMessage("TaskbarDock::TaskbarIconDrawn_ProcessQueue");
        }

        public static class PopupsAndSettings
        {
            public static readonly int TaskbarListPopupItemChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListPopupItemChanged");
            public static readonly int TaskbarListPopupItemInfoChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListPopupItemInfoChanged");
            public static readonly int TaskbarListSettingsItemChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListSettingsItemChanged");
            public static readonly int TaskbarListSettingsItemInfoChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListSettingsItemInfoChanged");
            public static readonly int BinnedLinkOrderChanged = Win32.RegisterWindowMessage("TaskbarDock::BinnedLinkOrderChanged");
        }

        public static class JumpList
        {
            public static readonly int JumpListOverrideAction = Win32.RegisterWindowMessage("TaskbarDock::JumpListOverrideAction");
        }
    }
}
