/*
 * Reads taskbar state from a native helper DLL, picking the 64-bit or 32-bit build by the pointer
 * size of the running process. Most properties call one exported function, keep the wanted result
 * boxed in a static object field where null means not fetched yet, and return it from there on
 * later reads. The static constructor subscribes to Notifications events whose handlers reset
 * these fields, so the next read goes back to the DLL. Taskbar contents are read between
 * StartGetTaskbarContents and EndGetTaskbarContents under a lock handle, with child-window entries
 * folded into the preceding top-level item. The taskbar edge comes from the shell's appbar
 * message, with the taskbar bounds as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using RenvaVex.Common;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;

namespace TaskbarDock.ShellIntegration
{
    /// <summary>
    /// All state lives in static fields, so every caller shares one cache, and the static
    /// constructor attaches the cache resets before any property can store a value.
    /// </summary>
    internal static class Data
    {
        #region Internal Classes

        /// <summary>
        /// Groups the native item struct, its managed counterpart and the two P/Invoke classes;
        /// code outside picks between x64 and x86 through Is64BitMode.
        /// </summary>
        internal class Interop
        {
            #region Unmanaged Structs

            /// <summary>
            /// The layout must match the native item struct field for field, because
            /// GetTaskbarContents fills it by value; the Unicode charset makes Title marshal as
            /// UTF-16 characters.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct _TASKBARITEM
            {
                public RenvaVex.Common.Win32.Rect Bounds;
                /// <summary>
                /// Title is stored inline as a fixed block of MAX_TASKBAR_TITLE_LENGTH characters
                /// rather than as a pointer, so changing that constant changes the struct size the
                /// DLL must agree on.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_TASKBAR_TITLE_LENGTH)]
                public string Title;
                /// <summary>
                /// As struct fields without MarshalAs, these bools marshal as 4-byte Win32 BOOL
                /// values; IsChild is read directly by TaskbarContents because ToTaskbarItem does
                /// not carry it over.
                /// </summary>
                public bool IsChild;
                public bool IsRunning;

                /// <summary>
                /// Turns the native left/top/right/bottom rect into a Rectangle with FromLTRB, so
                /// width is right minus left and height is bottom minus top; ChildrenWindows starts
                /// empty and is filled later by TaskbarContents.
                /// </summary>
                public TASKBARITEM ToTaskbarItem()
                {
                    return new TASKBARITEM()
                    {
                        Bounds = Rectangle.FromLTRB(Bounds.left, Bounds.top, Bounds.right, Bounds.bottom),
                        Title = Title,
                        IsRunning = IsRunning
                    };
                }
            }

            #endregion

            #region Exported Structs

            /// <summary>
            /// Managed form of one top-level taskbar entry; a fresh instance has an empty title, no
            /// children, empty bounds and is not running.
            /// </summary>
            public class TASKBARITEM
            {
                public String Title = "";
                /// <summary>
                /// Titles of the child-window entries that followed this item in the native list,
                /// kept in list order.
                /// </summary>
                public List<String> ChildrenWindows = new List<string>();
                public Rectangle Bounds = Rectangle.Empty;
                public bool IsRunning = false;
            }

            #endregion

            #region Constants

            public const int MAX_TASKBAR_ITEMS = 200;
            /// <summary>
            /// Must match the native title buffer length, since it sets the inline size of
            /// _TASKBARITEM.Title.
            /// </summary>
            public const int MAX_TASKBAR_TITLE_LENGTH = 512;

            #endregion

            #region Static Methods

            /// <summary>
            /// Returns the DLL's success flag; the build matching the process bitness is used,
            /// because a process can only load a DLL of its own bitness.
            /// </summary>
            internal static bool UnPinFromTaskbar(String LinkToUnPin)
            {
                if (Is64BitMode())
                    return x64.Shell_UnPinFromTaskbar(LinkToUnPin);
                else
                    return x86.Shell_UnPinFromTaskbar(LinkToUnPin);
            }

            /// <summary>
            /// Same dispatch as UnPinFromTaskbar; the link path is passed through unchanged to the
            /// matching DLL build.
            /// </summary>
            internal static bool PinToTaskbar(String LinkToUnPin)
            {
                if (Is64BitMode())
                    return x64.Shell_PinToTaskbar(LinkToUnPin);
                else
                    return x86.Shell_PinToTaskbar(LinkToUnPin);
            }

            #endregion

            #region DLL Interop

            /// <summary>
            /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one; this is evaluated on
            /// every call, and every native call in this class branches on it.
            /// </summary>
            public static bool Is64BitMode()
            {
                return (Marshal.SizeOf(typeof(IntPtr)) == 8);
            }

            /// <summary>
            /// Entry points of the 64-bit helper DLL; x86 declares the same set against the 32-bit
            /// build, so a new export has to be added to both with identical signatures.
            /// </summary>
            internal class x64
            {
                /// <summary>
                /// Opens a read of the taskbar list and returns the item count plus a lock handle
                /// that must later be passed to EndGetTaskbarContents.
                /// </summary>
                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern void StartGetTaskbarContents(out int Count, out IntPtr LockHandle);
                /// <summary>
                /// Fills one item by index between Start and End; a false return means that index
                /// produced no item, and the caller skips it.
                /// </summary>
                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern bool GetTaskbarContents(int Index, [Out] out _TASKBARITEM Item);
                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern void EndGetTaskbarContents(ref IntPtr LockHandle);

                /// <summary>
                /// The StringBuilder is a buffer owned by the caller that the DLL writes into, so
                /// its capacity must cover the longest text expected.
                /// </summary>
                [DllImport("TaskbarDockShellIntegration64.dll", CharSet = CharSet.Unicode)]
                public static extern bool GetTaskbarMouseoverItem(StringBuilder MouseoverItem);
                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern void GetTaskbarMouseoverInfo(out bool MouseoverTaskbar, out bool MouseoverAeroPeek, out bool TaskbarHovered);
                /// <summary>
                /// Returns several taskbar facts in one call; each property below makes this full
                /// call and keeps only the value it needs.
                /// </summary>
                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern void GetTaskbarInfo(out RenvaVex.Common.Win32.Rect Bounds, out RenvaVex.Common.Win32.Rect ListBounds, out uint Edge, out int Pressed, out bool Dragging, out bool DraggingExternal);

                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern void GetAeroPeekInfo(out uint Opacity);

                /// <summary>
                /// Returns handle, opacity and bounds together; each of the three JumpList
                /// properties makes this whole call on its own.
                /// </summary>
                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern void GetJumpListInfo(out IntPtr JumpListHandle, out uint Opacity, out RenvaVex.Common.Win32.Rect Bounds);

                [DllImport("TaskbarDockShellIntegration64.dll")]
                public static extern int GetTaskbarListIconSize();

                /// <summary>
                /// Writes the popup item text into the buffer and returns its opacity and offset
                /// from the same call.
                /// </summary>
                [DllImport("TaskbarDockShellIntegration64.dll", CharSet = CharSet.Unicode)]
                public static extern void GetPopupItemInfo(StringBuilder PopupItem, out uint PopupItemOpacity, out int PopupItemOffset);

                [DllImport("TaskbarDockShellIntegration64.dll", CharSet=CharSet.Unicode)]
                public static extern void GetSettingsItemInfo(StringBuilder SettingsItem, out uint SettingsItemOpacity, out RenvaVex.Common.Win32.Rect SettingsItemParentBounds);

                [DllImport("TaskbarDockShellIntegration64.dll", CharSet = CharSet.Unicode)]
                public static extern bool Shell_PinToTaskbar(String LinkToUnPin);
                [DllImport("TaskbarDockShellIntegration64.dll", CharSet = CharSet.Unicode)]
                public static extern bool Shell_UnPinFromTaskbar(String LinkToUnPin);
            }

            /// <summary>
            /// Mirror of x64 for 32-bit processes; keep the signatures identical to x64 so callers
            /// can branch on Is64BitMode alone.
            /// </summary>
            internal class x86
            {
                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern void StartGetTaskbarContents(out int Count, out IntPtr LockHandle);
                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern bool GetTaskbarContents(int Index, [Out] out _TASKBARITEM Item);
                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern void EndGetTaskbarContents(ref IntPtr LockHandle);

                [DllImport("TaskbarDockShellIntegration32.dll", CharSet = CharSet.Unicode)]
                public static extern bool GetTaskbarMouseoverItem(StringBuilder MouseoverItem);
                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern void GetTaskbarMouseoverInfo(out bool MouseoverTaskbar, out bool MouseoverAeroPeek, out bool TaskbarHovered);
                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern void GetTaskbarInfo(out RenvaVex.Common.Win32.Rect Bounds, out RenvaVex.Common.Win32.Rect ListBounds, out uint Edge, out int Pressed, out bool Dragging, out bool DraggingExternal);

                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern void GetAeroPeekInfo(out uint Opacity);

                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern void GetJumpListInfo(out IntPtr JumpListHandle, out uint Opacity, out RenvaVex.Common.Win32.Rect Bounds);

                [DllImport("TaskbarDockShellIntegration32.dll")]
                public static extern int GetTaskbarListIconSize();

                [DllImport("TaskbarDockShellIntegration32.dll", CharSet = CharSet.Unicode)]
                public static extern void GetPopupItemInfo(StringBuilder PopupItem, out uint PopupItemOpacity, out int PopupItemOffset);

                [DllImport("TaskbarDockShellIntegration32.dll", CharSet = CharSet.Unicode)]
                public static extern void GetSettingsItemInfo(StringBuilder SettingsItem, out uint SettingsItemOpacity, out RenvaVex.Common.Win32.Rect SettingsItemParentBounds);

                [DllImport("TaskbarDockShellIntegration32.dll", CharSet = CharSet.Unicode)]
                public static extern bool Shell_PinToTaskbar(String LinkToUnPin);
                [DllImport("TaskbarDockShellIntegration32.dll", CharSet = CharSet.Unicode)]
                public static extern bool Shell_UnPinFromTaskbar(String LinkToUnPin);
            }

            #endregion
        }

        #endregion

        #region Static Constructs

        /// <summary>
        /// Guards HookUpToNotifications so the handlers are attached only once, even when the
        /// method is also called directly.
        /// </summary>
        static private bool HookedUp = false;

        /// <summary>
        /// Runs before the first use of any Data member, so cache invalidation is in place before
        /// the first value is cached.
        /// </summary>
        static Data()
        {
            //Hook events
            HookUpToNotifications();
        }

        /// <summary>
        /// Each handler sets the related cache fields back to null, which makes the next property
        /// read call the DLL again; a property whose cache is read but never cleared by any handler
        /// would keep returning its first value.
        /// </summary>
        public static void HookUpToNotifications()
        {
            //Create object to store the results of functions locally (hopefully to speed up some of the most called functions)
            if (HookedUp)
                return;
            HookedUp = true;
            // Bounds changes also clear the edge and orientation, because TaskbarEdge can fall
            // back on the bounds and TaskbarOrientation is derived from the edge; list bounds are
            // cleared too, since the same native call returns both rects.
            Notifications.TaskbarBoundsChanged += new MethodInvoker(() => { TaskbarBoundsCached = null; TaskbarEdgeCached = null; TaskbarOrientationCached = null; TaskbarListBoundsCached = null; });
            Notifications.TaskbarPressedChanged += new MethodInvoker(() => { TaskbarPressedCached = null; });
            // Dragging and DraggingExternal come from the same GetTaskbarInfo call, so both are
            // cleared together.
            Notifications.TaskbarDraggingChanged += new MethodInvoker(() => { TaskbarDraggingCached = null; TaskbarDraggingExternalCached = null; });
            Notifications.TaskbarListBoundsChanged += new MethodInvoker(() => TaskbarListBoundsCached = null);

            Notifications.TaskbarListContentsChanged += new MethodInvoker(() => { TaskbarContentsCached = null; });
            Notifications.TaskbarListMouseoverItemChanged += new MethodInvoker(() => { TaskbarMouseoverItemCached = null; });
            Notifications.TaskbarListIconsSizeChanged += new MethodInvoker(() => { TaskbarListIconSizeCached = null; });

            // One native call reports taskbar mouseover, hover and Aero Peek mouseover; this event
            // clears the first two, and AeroPeekMouseoverChanged clears the third.
            Notifications.TaskbarMouseoverChanged += new MethodInvoker(() => { TaskbarMouseoverCached = null; TaskbarHoveredCached = null; });
            Notifications.AeroPeekMouseoverChanged += new MethodInvoker(() => { AeroPeekMouseoverCached = null; });
            Notifications.AeroPeekOpacityChanged += new MethodInvoker(() => { AeroPeekOpacityCached = null; });

            // Both popup events clear the item text, opacity and offset, since all three come from
            // one GetPopupItemInfo call.
            Notifications.TaskbarListPopupItemChanged += new MethodInvoker(() => { TaskbarListPopupItemCached = null; TaskbarListPopupItemOpacityCached = null; TaskbarListPopupItemOffsetCached = null; });
            Notifications.TaskbarListPopupItemInfoChanged += new MethodInvoker(() => { TaskbarListPopupItemCached = null; TaskbarListPopupItemOpacityCached = null; TaskbarListPopupItemOffsetCached = null; });
            Notifications.TaskbarListSettingsItemChanged += new MethodInvoker(() => { TaskbarListSettingsItemCached = null; });
            // The settings item text and its info are cleared by separate events:
            // SettingsItemChanged resets only the text, while this one resets opacity and parent
            // bounds.
            Notifications.TaskbarListSettingsItemInfoChanged += new MethodInvoker(() => { TaskbarListSettingsItemOpacityCached = null; TaskbarListSettingsItemParentBoundsCached = null; });

        }

        #endregion

        #region Static Members

        #region Local Cache Propery Variables

        /// <summary>
        /// Each cache is an object so that null can mean not fetched yet; values are stored boxed
        /// and unboxed with a cast to the property's exact type, so storing a different type here
        /// would throw on the next read.
        /// </summary>
        static private object TaskbarContentsCached = null;
        static private object TaskbarMouseoverItemCached = null;
        static private object AeroPeekOpacityCached = null;
        static private object JumpListHandleCached = null;
        static private object JumpListOpacityCached = null;
        static private object JumpListBoundsCached = null;
        static private object TaskbarBoundsCached = null;
        static private object TaskbarOrientationCached = null;
        static private object TaskbarEdgeCached = null;
        static private object TaskbarListBoundsCached = null;
        static private object TaskbarPressedCached = null;
        static private object TaskbarDraggingCached = null;
        static private object TaskbarDraggingExternalCached = null;
        static private object TaskbarListIconSizeCached = null;
        static private object TaskbarListPopupItemCached = null;
        static private object TaskbarListPopupItemOpacityCached = null;
        static private object TaskbarListPopupItemOffsetCached = null;
        static private object TaskbarListSettingsItemCached = null;
        static private object TaskbarListSettingsItemOpacityCached = null;
        static private object TaskbarListSettingsItemParentBoundsCached = null;
        static private object TaskbarHoveredCached = null;
        static private object TaskbarMouseoverCached = null;
        static private object AeroPeekMouseoverCached = null;
        #endregion

        #region Properties

        /// <summary>
        /// Returns the cached array when present, handing the same array instance to every caller
        /// until the cache is cleared, so a caller that modifies it changes what later readers see.
        /// </summary>
        public static Interop.TASKBARITEM[] TaskbarContents
        {
            get
            {
                if (TaskbarContentsCached != null)
                    return (Interop.TASKBARITEM[])TaskbarContentsCached;

                //pull data from dll
                IntPtr iLockHandle = IntPtr.Zero;

                // Only top-level items go into this list; child entries are attached to them
                // instead.
                List<Interop.TASKBARITEM> Items = new List<Interop.TASKBARITEM>();
                // The try/finally makes EndGetTaskbarContents run even if a native call throws
                // after Start, so the lock handle is always handed back.
                try
                {
                    Int32 TaskbarItemSize = Marshal.SizeOf(typeof(Interop._TASKBARITEM));
                    Int32 GetCount = 0;

                    // GetCount is the number of indexes to request; if Start reports none it stays
                    // 0 and the loop makes no calls.
                    if (Interop.Is64BitMode())
                        Interop.x64.StartGetTaskbarContents(out GetCount, out iLockHandle);
                    else
                        Interop.x86.StartGetTaskbarContents(out GetCount, out iLockHandle);

                    // Tracks the most recent top-level item kept, so that following child entries
                    // can be attached to it; it stays null until the first top-level item is kept.
                    Interop.TASKBARITEM lastParentItem = null;


                    for (Int32 i = 0; i < GetCount; i++)
                    {
                        Interop._TASKBARITEM Item = new Interop._TASKBARITEM();

                        bool Success = false;

                        if (Interop.Is64BitMode())
                            Success = Interop.x64.GetTaskbarContents(i, out Item);
                        else
                            Success = Interop.x86.GetTaskbarContents(i, out Item);

                        // A failed index is skipped without touching lastParentItem, so children
                        // after it still attach to the previous kept parent.
                        if (!Success)
                            continue;

                        // convert to "standard" managed obj
                        Interop.TASKBARITEM itm = Item.ToTaskbarItem();

                        // Entries whose title is empty or whitespace are dropped before any
                        // further work.
                        if (itm.Title.Trim() == "") continue;

                        // Characters from Path.GetInvalidPathChars are stripped from top-level
                        // titles only, while child titles are kept as given; for example
                        // "Notes|draft" becomes "Notesdraft".
                        if (Item.IsChild == false)
                        {
                            foreach (char InvalidChar in Path.GetInvalidPathChars())
                                itm.Title = itm.Title.Replace(InvalidChar.ToString(), "");
                        }

                        // Checked again because a top-level title made only of stripped characters
                        // is now empty; such an item is not kept and does not become
                        // lastParentItem, so children after it attach to the earlier kept parent.
                        if (itm.Title.Trim() == "") continue;
                        // handle child windows
                        if (Item.IsChild)
                        {
                            // A child that arrives before any kept parent is dropped. Example:
                            // entries A, a1 (child), B, b1 (child), b2 (child) give two items, A
                            // with [a1] and B with [b1, b2].
                            if (lastParentItem != null && itm.Title.Trim() != "")
                                lastParentItem.ChildrenWindows.Add(itm.Title);

                        }
                        else
                        {
                            lastParentItem = itm;
                            Items.Add(itm);
                        }

                    }
                }
                finally
                {
                    if (Interop.Is64BitMode())
                        Interop.x64.EndGetTaskbarContents(ref iLockHandle);
                    else
                        Interop.x86.EndGetTaskbarContents(ref iLockHandle);
                }

                // The array is cached only after a complete pass; if an exception leaves the try,
                // nothing is cached and the next read starts over.
                TaskbarContentsCached = Items.ToArray();
                return (Interop.TASKBARITEM[])TaskbarContentsCached;
            }
        }

        /// <summary>
        /// The cache is cleared both before and after the request, so the next read of
        /// TaskbarContents calls the DLL again.
        /// </summary>
        public static void ForceUpdateTaskbarContents()
        {
            TaskbarContentsCached = null;
            Listener.SendCommunication(RequestMessages.TaskbarList.TaskbarListForceUpdateContents, IntPtr.Zero, IntPtr.Zero);
            TaskbarContentsCached = null;
        }

        public static String TaskbarMouseoverItem
        {
            get
            {
                if (TaskbarMouseoverItemCached != null)
                    return (String)TaskbarMouseoverItemCached;

                // While a global atom with this name exists, the property returns an empty string
                // without calling the DLL and without caching, so the next read checks the atom
                // again.
                if (Win32.GlobalFindAtom("TaskbarDock::Disabled") != 0)
                    return "";

                // Buffer of 512 characters that the DLL writes the mouseover item text into.
                StringBuilder Title = new StringBuilder(512);
                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarMouseoverItem(Title);
                else
                    Interop.x86.GetTaskbarMouseoverItem(Title);

                // Cached until TaskbarListMouseoverItemChanged fires; an empty result is non-null,
                // so it is cached too and not fetched again on each read.
                TaskbarMouseoverItemCached = Title.ToString();
                return (String)TaskbarMouseoverItemCached;
            }
        }

        /// <summary>
        /// Reads the opacity from the DLL on every access and stores it in AeroPeekOpacityCached
        /// without checking that field first.
        /// </summary>
        public static UInt32 AeroPeekOpacity
        {
            get
            {
                uint Opacity = 0;

                if (Interop.Is64BitMode())
                    Interop.x64.GetAeroPeekInfo(out Opacity);
                else
                    Interop.x86.GetAeroPeekInfo(out Opacity);

                AeroPeekOpacityCached = Opacity;
                return (UInt32)AeroPeekOpacityCached;
            }
        }

        /// <summary>
        /// Each JumpList property makes the full GetJumpListInfo call and keeps one of its three
        /// results, so reading all three makes three native calls whose values may come from
        /// different moments.
        /// </summary>
        public static IntPtr JumpListHandle
        {
            get
            {
                uint Opacity = 0;
                Win32.Rect rct = new Win32.Rect();
                IntPtr handle = IntPtr.Zero;

                if (Interop.Is64BitMode())
                    Interop.x64.GetJumpListInfo(out handle, out Opacity, out rct);
                else
                    Interop.x86.GetJumpListInfo(out handle, out Opacity, out rct);

                JumpListHandleCached = handle;
                return (IntPtr)JumpListHandleCached;
            }

        }

        public static UInt32 JumpListOpacity
        {
            get
            {
                uint Opacity = 0;
                Win32.Rect rct = new Win32.Rect();
                IntPtr handle = IntPtr.Zero;

                if (Interop.Is64BitMode())
                    Interop.x64.GetJumpListInfo(out handle, out Opacity, out rct);
                else
                    Interop.x86.GetJumpListInfo(out handle, out Opacity, out rct);

                JumpListOpacityCached = Opacity;
                return (UInt32)JumpListOpacityCached;
            }

        }

        public static Rectangle JumpListBounds
        {
            get
            {
                uint Opacity = 0;
                Win32.Rect rct = new Win32.Rect();
                IntPtr handle = IntPtr.Zero;

                if (Interop.Is64BitMode())
                    Interop.x64.GetJumpListInfo(out handle, out Opacity, out rct);
                else
                    Interop.x86.GetJumpListInfo(out handle, out Opacity, out rct);

                // Converted from left/top/right/bottom; for example a rect of 100,200,400,500
                // gives a Rectangle at (100,200) sized 300 by 300.
                JumpListBoundsCached = Rectangle.FromLTRB(rct.left, rct.top, rct.right, rct.bottom);
                return (Rectangle)JumpListBoundsCached;
            }
        }

        /// <summary>
        /// Cached until TaskbarBoundsChanged; the other outputs of this GetTaskbarInfo call are
        /// discarded, and TaskbarListBounds makes its own call.
        /// </summary>
        public static Rectangle TaskbarBounds
        {
            get
            {
                if (TaskbarBoundsCached != null)
                    return (Rectangle)TaskbarBoundsCached;

                RenvaVex.Common.Win32.Rect Bounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                RenvaVex.Common.Win32.Rect ListBounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                uint Edge = 0;
                int Pressed = 0;
                bool Dragging = false;
                bool DraggingExternal = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);
                else
                    Interop.x86.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);


                TaskbarBoundsCached = Rectangle.FromLTRB(Bounds.left, Bounds.top, Bounds.right, Bounds.bottom);
                return (Rectangle)TaskbarBoundsCached;
            }
        }

        public static Orientation TaskbarOrientation
        {
            get
            {
                // We need to get the edge in order to set the orientation
                // Fortunately we can get the "Cached" Edge value since changing the orientation of the taskbar
                // means Windows will refresh it's own settings anyows, causing the CachedInfo to be pushed aside.
                if (TaskbarOrientationCached != null)
                    return (Orientation)TaskbarOrientationCached;

                // Left and Right edges give Vertical, and every other edge, Top and Bottom
                // included, gives Horizontal; reading TaskbarEdge here may fill its cache as well.
                if (TaskbarEdge == DockStyle.Left || TaskbarEdge == DockStyle.Right)
                    TaskbarOrientationCached = Orientation.Vertical;
                else
                    TaskbarOrientationCached = Orientation.Horizontal;

                return (Orientation)TaskbarOrientationCached;
            }
        }

        /// <summary>
        /// Asks the shell where the taskbar sits through SHAppBarMessage and falls back to the
        /// taskbar bounds if that call fails.
        /// </summary>
        public static DockStyle TaskbarEdge
        {
            get
            {
                if (TaskbarEdgeCached != null)
                    return (DockStyle)TaskbarEdgeCached;

                //Get the edge position.
                Win32.APPBARDATA appBarData = new Win32.APPBARDATA();
                // SHAppBarMessage requires cbSize to be set to the size of the struct.
                appBarData.cbSize = (uint)Marshal.SizeOf(typeof(Win32.APPBARDATA));
                // The taskbar window is found by its Shell_TrayWnd window class.
                appBarData.hWnd = RenvaVex.Common.Win32.FindWindow("Shell_TrayWnd", "");
                appBarData.lParam = IntPtr.Zero;

                // ABM_GETTASKBARPOS returns nonzero on success and writes the edge into uEdge.
                if (Win32.SHAppBarMessage((int)Win32.ABMsg.ABM_GETTASKBARPOS, ref appBarData) != IntPtr.Zero)
                {
                    // uEdge uses the shell's ABE values, 0 left, 1 top, 2 right and 3 bottom; any
                    // other value is treated as Bottom.
                    if (appBarData.uEdge == 0)
                        TaskbarEdgeCached = DockStyle.Left;
                    else if (appBarData.uEdge == 2)
                        TaskbarEdgeCached = DockStyle.Right;
                    else if (appBarData.uEdge == 1)
                        TaskbarEdgeCached = DockStyle.Top;
                    else if (appBarData.uEdge == 3)
                        TaskbarEdgeCached = DockStyle.Bottom;
                    else
                        TaskbarEdgeCached = DockStyle.Bottom;
                }
                else
                {
                    //On Fail, assume bounds are true
                    if (TaskbarBounds.Right - TaskbarBounds.Left > TaskbarBounds.Bottom - TaskbarBounds.Top)
                    {
                        // Wider than tall means a horizontal bar, and a top within 1 pixel of zero
                        // counts as the top edge. Example: bounds 0,1040,1920,1080 are 1920 wide
                        // and 40 tall, and top 1040 gives Bottom.
                        if (TaskbarBounds.Top <= 1)
                            TaskbarEdgeCached = DockStyle.Top;
                        else
                            TaskbarEdgeCached = DockStyle.Bottom;
                    }
                    else
                    {
                        // Otherwise the bar is treated as vertical, and a square bar also lands
                        // here because the width test is strictly greater; left at 0 or 1 gives
                        // Left, so bounds 1880,0,1920,1080 give Right.
                        if (TaskbarBounds.Left <= 1)
                            TaskbarEdgeCached = DockStyle.Left;
                        else
                            TaskbarEdgeCached = DockStyle.Right;
                    }
                }

                // The result is cached until TaskbarBoundsChanged, whichever path produced it.
                return (DockStyle)TaskbarEdgeCached;
            }
        }

        /// <summary>
        /// Makes the same GetTaskbarInfo call as TaskbarBounds but keeps the second rect; the cache
        /// is cleared by both TaskbarBoundsChanged and TaskbarListBoundsChanged.
        /// </summary>
        public static Rectangle TaskbarListBounds
        {
            get
            {
                if (TaskbarListBoundsCached != null)
                    return (Rectangle)TaskbarListBoundsCached;

                RenvaVex.Common.Win32.Rect Bounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                RenvaVex.Common.Win32.Rect ListBounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                uint Edge = 0;
                int Pressed = 0;
                bool Dragging = false;
                bool DraggingExternal = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);
                else
                    Interop.x86.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);

                TaskbarListBoundsCached = Rectangle.FromLTRB(ListBounds.left, ListBounds.top, ListBounds.right, ListBounds.bottom);
                return (Rectangle)TaskbarListBoundsCached;
            }
        }

        public static MouseButtons TaskbarPressed
        {
            get
            {
                if (TaskbarPressedCached != null)
                    return (MouseButtons)TaskbarPressedCached;

                RenvaVex.Common.Win32.Rect Bounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                RenvaVex.Common.Win32.Rect ListBounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                uint Edge = 0;
                int Pressed = 0;
                bool Dragging = false;
                bool DraggingExternal = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);
                else
                    Interop.x86.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);

                MouseButtons Buttons = MouseButtons.None;

                // Pressed is a bit mask where 1 maps to Left, 2 to Right and 16 to Middle, and
                // other bits are ignored; for example 3 gives Left and Right, and 17 gives Left
                // and Middle.
                if ((Pressed & 1) == 1)
                    Buttons |= MouseButtons.Left;
                if ((Pressed & 16) == 16)
                    Buttons |= MouseButtons.Middle;
                if ((Pressed & 2) == 2)
                    Buttons |= MouseButtons.Right;

                // Cached until TaskbarPressedChanged.
                TaskbarPressedCached = Buttons;
                return (MouseButtons)TaskbarPressedCached;
            }
        }

        /// <summary>
        /// Cached until TaskbarDraggingChanged, which also clears TaskbarDraggingExternal.
        /// </summary>
        public static bool TaskbarDragging
        {
            get
            {
                if (TaskbarDraggingCached != null)
                    return (bool)TaskbarDraggingCached;

                RenvaVex.Common.Win32.Rect Bounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                RenvaVex.Common.Win32.Rect ListBounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                uint Edge = 0;
                int Pressed = 0;
                bool Dragging = false;
                bool DraggingExternal = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);
                else
                    Interop.x86.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);

                TaskbarDraggingCached = Dragging;
                return (bool)TaskbarDraggingCached;
            }
        }

        public static bool TaskbarDraggingExternal
        {
            get
            {
                if (TaskbarDraggingExternalCached != null)
                    return (bool)TaskbarDraggingExternalCached;

                RenvaVex.Common.Win32.Rect Bounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                RenvaVex.Common.Win32.Rect ListBounds = new RenvaVex.Common.Win32.Rect(0, 0, 0, 0);
                uint Edge = 0;
                int Pressed = 0;
                bool Dragging = false;
                bool DraggingExternal = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);
                else
                    Interop.x86.GetTaskbarInfo(out Bounds, out ListBounds, out Edge, out Pressed, out Dragging, out DraggingExternal);


                TaskbarDraggingExternalCached = DraggingExternal;
                return (bool)TaskbarDraggingExternalCached;
            }
        }

        /// <summary>
        /// Cached until TaskbarListIconsSizeChanged; the int returned by the DLL is boxed straight
        /// into the cache.
        /// </summary>
        public static Int32 TaskbarListIconSize
        {
            get
            {
                if (TaskbarListIconSizeCached != null)
                    return (Int32)TaskbarListIconSizeCached;

                if (Interop.Is64BitMode())
                    TaskbarListIconSizeCached = Interop.x64.GetTaskbarListIconSize();
                else
                    TaskbarListIconSizeCached = Interop.x86.GetTaskbarListIconSize();

                return (Int32)TaskbarListIconSizeCached;
            }
        }

        /// <summary>
        /// Reads from the DLL on every access, with the same disabled-atom check as
        /// TaskbarMouseoverItem returning an empty string first.
        /// </summary>
        public static String TaskbarListPopupItem
        {
            get
            {
                if (Win32.GlobalFindAtom("TaskbarDock::Disabled") != 0)
                    return "";

                // A 1024-character buffer for the popup text; the opacity and offset from the same
                // call are discarded here and fetched again by their own properties.
                StringBuilder Title = new StringBuilder(1024);
                uint Opacity;
                Int32 Offset;

                if (Interop.Is64BitMode())
                    Interop.x64.GetPopupItemInfo(Title, out Opacity, out Offset);
                else
                    Interop.x86.GetPopupItemInfo(Title, out Opacity, out Offset);

                TaskbarListPopupItemCached = Title.ToString();
                return (String)TaskbarListPopupItemCached;
            }

        }

        public static double TaskbarPopupItemOpacity
        {
            get
            {
                StringBuilder Title = new StringBuilder(1024);
                uint Opacity;
                Int32 Offset;

                if (Interop.Is64BitMode())
                    Interop.x64.GetPopupItemInfo(Title, out Opacity, out Offset);
                else
                    Interop.x86.GetPopupItemInfo(Title, out Opacity, out Offset);

                // Divides the raw opacity by 255, so 255 gives 1.0, 128 gives about 0.502 and 0
                // gives 0.0.
                TaskbarListPopupItemOpacityCached = Opacity / (double)0xFF;
                return (double)TaskbarListPopupItemOpacityCached;
            }
        }

        public static Int32 TaskbarPopupItemOffset
        {
            get
            {
                StringBuilder Title = new StringBuilder(1024);
                uint Opacity;
                Int32 Offset;

                if (Interop.Is64BitMode())
                    Interop.x64.GetPopupItemInfo(Title, out Opacity, out Offset);
                else
                    Interop.x86.GetPopupItemInfo(Title, out Opacity, out Offset);

                TaskbarListPopupItemOffsetCached = Offset;
                return (Int32)TaskbarListPopupItemOffsetCached;
            }
        }

        /// <summary>
        /// Cached until TaskbarListSettingsItemChanged; unlike the popup text, it has no
        /// disabled-atom check.
        /// </summary>
        public static String TaskbarListSettingsItem
        {
            get
            {
                if (TaskbarListSettingsItemCached != null)
                    return (String)TaskbarListSettingsItemCached;

                StringBuilder Title = new StringBuilder(1024);
                uint Opacity;
                RenvaVex.Common.Win32.Rect Bounds;

                if (Interop.Is64BitMode())
                    Interop.x64.GetSettingsItemInfo(Title, out Opacity, out Bounds);
                else
                    Interop.x86.GetSettingsItemInfo(Title, out Opacity, out Bounds);

                TaskbarListSettingsItemCached = Title.ToString();
                return (String)TaskbarListSettingsItemCached;
            }

        }

        public static double TaskbarSettingsItemOpacity
        {
            get
            {
                if (TaskbarListSettingsItemOpacityCached != null)
                    return (double)TaskbarListSettingsItemOpacityCached;

                StringBuilder Title = new StringBuilder(1024);
                RenvaVex.Common.Win32.Rect Bounds;
                uint Opacity;

                if (Interop.Is64BitMode())
                    Interop.x64.GetSettingsItemInfo(Title, out Opacity, out Bounds);
                else
                    Interop.x86.GetSettingsItemInfo(Title, out Opacity, out Bounds);

                // Uses the same division by 255 as the popup opacity and is cached until
                // TaskbarListSettingsItemInfoChanged.
                TaskbarListSettingsItemOpacityCached = Opacity / (double)0xFF;
                return (double)TaskbarListSettingsItemOpacityCached;
            }
        }

        public static Rectangle TaskbarSettingsItemParentBounds
        {
            get
            {
                if (TaskbarListSettingsItemParentBoundsCached != null)
                    return (Rectangle)TaskbarListSettingsItemParentBoundsCached;

                StringBuilder Title = new StringBuilder(1024);
                Win32.Rect Bounds;
                uint Opacity;

                if (Interop.Is64BitMode())
                    Interop.x64.GetSettingsItemInfo(Title, out Opacity, out Bounds);
                else
                    Interop.x86.GetSettingsItemInfo(Title, out Opacity, out Bounds);

                TaskbarListSettingsItemParentBoundsCached = Bounds.ToRect();
                return (Rectangle)TaskbarListSettingsItemParentBoundsCached;
            }
        }

        /// <summary>
        /// Reports the third flag of GetTaskbarMouseoverInfo, cached until TaskbarMouseoverChanged.
        /// </summary>
        public static bool TaskbarHovered
        {
            get
            {
                if (TaskbarHoveredCached != null)
                    return (bool)TaskbarHoveredCached;

                Boolean AeroPeek = false;
                Boolean Taskbar = false;
                Boolean Hovered = false;

                // The DLL fills taskbar mouseover first, then Aero Peek, then hovered, which
                // differs from the order the locals are declared in, so keep the out arguments in
                // this order.
                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarMouseoverInfo(out Taskbar, out AeroPeek, out Hovered);
                else
                    Interop.x86.GetTaskbarMouseoverInfo(out Taskbar, out AeroPeek, out Hovered);

                TaskbarHoveredCached = Hovered;
                return (bool)TaskbarHoveredCached;
            }
        }

        public static bool TaskbarMouseover
        {
            get
            {
                if (TaskbarMouseoverCached != null)
                    return (bool)TaskbarMouseoverCached;

                Boolean AeroPeek = false;
                Boolean Taskbar = false;
                Boolean Hovered = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarMouseoverInfo(out Taskbar, out AeroPeek, out Hovered);
                else
                    Interop.x86.GetTaskbarMouseoverInfo(out Taskbar, out AeroPeek, out Hovered);

                TaskbarMouseoverCached = Taskbar;
                return (bool)TaskbarMouseoverCached;
            }
        }


        /// <summary>
        /// Cached separately from the other two flags and cleared only by AeroPeekMouseoverChanged.
        /// </summary>
        public static bool AeroPeekMouseover
        {
            get
            {
                if (AeroPeekMouseoverCached != null)
                    return (bool)AeroPeekMouseoverCached;

                Boolean AeroPeek = false;
                Boolean Taskbar = false;
                Boolean Hovered = false;

                if (Interop.Is64BitMode())
                    Interop.x64.GetTaskbarMouseoverInfo(out Taskbar, out AeroPeek, out Hovered);
                else
                    Interop.x86.GetTaskbarMouseoverInfo(out Taskbar, out AeroPeek, out Hovered);

                AeroPeekMouseoverCached = AeroPeek;
                return (bool)AeroPeekMouseoverCached;
            }
        }

        /// <summary>
        /// Not cached: each read finds the window under the current cursor position and checks
        /// whether it carries a window property named TaskbarDockBin, which counts as present when
        /// its value is nonzero.
        /// </summary>
        public static bool BinMouseover
        {
            get
            {
                return Win32.GetProp(Win32.WindowFromPoint(new Win32.Point(Cursor.Position)), "TaskbarDockBin") != IntPtr.Zero;
            }
        }

        /// <summary>
        /// Runs the same test as BinMouseover, using the TaskbarDockPlus property.
        /// </summary>
        public static bool PlusIconMouseover
        {
            get
            {
                return Win32.GetProp(Win32.WindowFromPoint(new Win32.Point(Cursor.Position)), "TaskbarDockPlus") != IntPtr.Zero;
            }
        }

        #endregion

        #endregion

    }
}
