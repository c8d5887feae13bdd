/*
 * Finds the taskbar's shell windows by walking the window tree on demand, and declares the static
 * delegate fields, event and state flags that the rest of this partial class uses. Each handle
 * property runs its lookup again on every read, starting from the top-level tray window, so no
 * handle is cached between reads. Reading a deeper handle repeats every lookup above it.
 */
using System;
using System.Windows.Forms;
using RenvaVex.Common;
using Drawing = System.Drawing;
using static TaskbarDock.ShellIntegration.Data;
using static TaskbarDock.ShellIntegration.Data.Interop;
using System.Threading;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        public static partial class Taskbar
        {
            #region API Window Handles
            /// <summary>
            /// Top of the chain: matched by class Shell_TrayWnd with an empty title; every other
            /// handle here is found beneath it.
            /// </summary>
            public static IntPtr hwndTaskbar
            {
                get
                {
                    return Win32.FindWindow("Shell_TrayWnd", "");
                }
            }
            /// <summary>
            /// Searched among the tray window's children for class ReBarWindow32, so one read costs
            /// two window lookups.
            /// </summary>
            public static IntPtr hwndRebar
            {
                get
                {
                    return Win32.FindWindowEx(hwndTaskbar, IntPtr.Zero, "ReBarWindow32", "");
                }
            }
            /// <summary>
            /// Uses the no-name variant, so only the class MSTaskSwWClass under the rebar is
            /// matched and no title is compared.
            /// </summary>
            public static IntPtr hwndRunningApps
            {
                get
                {
                    return Win32.FindWindowEx_NoName(hwndRebar, IntPtr.Zero, "MSTaskSwWClass", IntPtr.Zero);
                }
            }
            /// <summary>
            /// Deepest handle: each read performs four lookups (tray, rebar, task switch, list), so
            /// a caller that needs it several times can read it once and keep the value.
            /// </summary>
            public static IntPtr hwndRunningAppsList
            {
                get
                {
                    return Win32.FindWindowEx_NoName(hwndRunningApps, IntPtr.Zero, "MSTaskListWClass", IntPtr.Zero);
                }
            }
            #endregion

            #region Invokations

            /// <summary>
            /// Private delegate kept beside the public SettingsChanged event; the event below uses
            /// its own compiler-provided storage.
            /// </summary>
            private static MethodInvoker _SettingsChanged;
            public static event MethodInvoker SettingsChanged;

            private static MethodInvoker _PinnedRemoved;
            private static MethodInvoker _PinnedAdded;
            private static MethodInvoker _BinnedRemoved;
            private static MethodInvoker _BinnedAdded;
            private static MethodInvoker _BinnedUpdated;
            private static MethodInvoker _ActiveWindowChanged;
            private static MethodInvoker _TaskbarItemsChanged;

            private static HotkeyChordLaunchedEventEventHandler _HotkeyChordLaunched;
            private static HotkeyShowBinEventHandler _HotkeyShowBin;

            private static StatNotifyEventHandler _StatNotifyEvent;

            private static OverlayIconChangedEventHandler _OverlayIconChanged;
            #endregion
            
            /// <summary>
            /// Has no initializer, so it stays null until assigned.
            /// </summary>
            static string _RecycleBinLocalizedName;

            #region Properties
            /// <summary>
            /// Both drag flags start false.
            /// </summary>
            private static bool _Dragging = false;
            private static bool _ExternalDragging = false;

            private static IntPtr _PlusIconHandle;

            #endregion

            #region Events
            /// <summary>
            /// EdgeLast starts at DockStyle.None; TaskbarModeLast has no initializer and starts at
            /// its type's default value.
            /// </summary>
            private static DockStyle EdgeLast = DockStyle.None;
            private static TaskbarModeType TaskbarModeLast;

            private static MethodInvoker _MouseoverItemTitleChanged_LeaveDetect;
            private static MethodInvoker _MouseoverItemTitleChanged_EnterDetect;
            private static MethodInvoker _BoundsChanged;

            #endregion

            #region Monitor Hotkeys
            /// <summary>
            /// None of these three notifications is assigned here, so each is null until set.
            /// </summary>
            private static TaskbarDock.ShellIntegration.Notifications.WindowMessageNotification _MonitorHotkeys_XLR;
            private static TaskbarDock.ShellIntegration.Notifications.WindowMessageNotification _MonitorHotkeys_Archive;
            private static TaskbarDock.ShellIntegration.Notifications.WindowMessageNotification _MonitorHotkeys_Stats;
            #endregion

            #region Monitor Settings
            private static MethodInvoker _MonitorTaskbarAPI_SettingsChanged;
            #endregion
            #region Monitor Settings
            private static MethodInvoker _MonitorTaskbarAPI_Bounds;
            private static MethodInvoker _MonitorTaskbarAPI_ItemDetailsCompleted;
            private static MethodInvoker _MonitorTaskbarAPI_MouseState;
            #endregion
        }


    }
}
