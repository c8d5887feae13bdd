using System;
using System.Diagnostics;

using System.Windows.Forms;
using System.Collections.Generic;

using TaskbarDock;
using TaskbarDock.ShellIntegration;

using RenvaVex.Common;
using RequestMessages = TaskbarDock.ShellIntegration.RequestMessages;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        /// <summary>
        /// A static class to help interface with the multiple instances of TaskbarDock. If TaskbarDock is running, you can use this class to interface with the program's core.
        /// </summary>
        public static class AeroPeek
        {
            /// <summary>
            /// Sent when the Aero Peek mouseover changes.
            /// </summary>
            public static event MethodInvoker MouseoverChanged = null;

            /// <summary>
            /// Sent when the Aero Peek opacity changes.
            /// </summary>
            public static event MethodInvoker OpacityChanged = null;

            /// <summary>
            /// Sent when the window is visible or invisible.
            /// </summary>
            public static event MethodInvoker VisibleChanged = null;

            /// <summary>
            /// Gets the mouseover status of the program
            /// </summary>
            public static bool Mouseover
            {
                get
                {
                    return Data.AeroPeekMouseover;
                }

            }

            /// <summary>
            /// Gets what opacity the Aero peek window should be.
            /// </summary>
            public static uint Opacity
            {
                get
                {
                    return Data.AeroPeekOpacity;
                }
            }

            /// <summary>
            /// Returns the visibility of the real Aero Peek window (TaskListThumbnailWnd)
            /// </summary>
            public static bool Visible
            {
                get
                {
                    return Win32.IsWindowVisible(Win32.FindWindow("TaskListThumbnailWnd", ""));
                }
            }

            /// <summary>
            /// Returns true if custom Aero Peek is active
            /// </summary>
            public static bool IsCustomAeroPeekActive { get { return CustomAeroPeekHiddenWindows.Count > 0; } }

            private static object CustomAeroPeekLock = new object();
            private static List<IntPtr> CustomAeroPeekHiddenWindows = new List<IntPtr>();
            private static DateTime LastCustomAeroPeekActivityTime = DateTime.MinValue;

            private static List<IntPtr> CustomAeroPeekHiddenWindows_Delay = new List<IntPtr>();
            private static Timer CustomAeroPeekHiddenWindows_DelayTimer = null;

            /// <summary>
            /// Returns true if Aero Peek was active a few moments ago
            /// </summary>
            public static bool WasCustomAeroPeekRecentlyActive { get { return (DateTime.Now - LastCustomAeroPeekActivityTime).TotalMilliseconds < 1000; } }

            /// <summary>
            /// Returns true if Aero Peek was active very recently
            /// </summary>
            public static bool WasCustomAeroPeekVeryRecentlyActive { get { return (DateTime.Now - LastCustomAeroPeekActivityTime).TotalMilliseconds < 250; } }

            private static Timer CustomAeroPeek_DisableTaskbarPaintingRepeater = null;
            private static Timer CustomAeroPeek_OnFinishedBlockingDrawing = null;

            public static void EnableCustomAeroPeek(List<IntPtr> WindowHandlesToHide)
            {
                if (WindowHandlesToHide == null) WindowHandlesToHide = new List<IntPtr>();
                WindowHandlesToHide = new List<IntPtr>(WindowHandlesToHide);

                try
                {
                    // save old window list for comparison
                    List<IntPtr> OldAeroPeekDelayedWindows = new List<IntPtr>(CustomAeroPeekHiddenWindows_Delay);

                    CustomAeroPeekHiddenWindows_Delay = WindowHandlesToHide;

                    // delay a little if the user moves within a few hundred milliseconds
                    TimeSpan PeekChangeTimeSpan = DateTime.Now - LastCustomAeroPeekActivityTime;
                    if (PeekChangeTimeSpan.TotalMilliseconds < 400)
                    {
                        if (CustomAeroPeekHiddenWindows_DelayTimer == null)
                        {
                            CustomAeroPeekHiddenWindows_DelayTimer = new Timer();
                            CustomAeroPeekHiddenWindows_DelayTimer.Interval = 100;
                            CustomAeroPeekHiddenWindows_DelayTimer.Tick += delegate(object nullsrc, EventArgs nullev)
                            {
                                EnableCustomAeroPeek(CustomAeroPeekHiddenWindows_Delay);
                            };
                        }
                        if (!Utils.ListsEqual(OldAeroPeekDelayedWindows, WindowHandlesToHide))
                            CustomAeroPeekHiddenWindows_DelayTimer.Enabled = true;
                        return;
                    }
                    else
                    {
                        if (CustomAeroPeekHiddenWindows_DelayTimer != null) CustomAeroPeekHiddenWindows_DelayTimer.Enabled = false;
                    }

                    // store previous window visibility
                    List<IntPtr> OldAeroPeekHiddenWindows = new List<IntPtr>();
                    Win32.ITaskbarList TaskList = null;
                    lock (CustomAeroPeekLock)
                    {
                        if (Utils.ListsEqual(CustomAeroPeekHiddenWindows, WindowHandlesToHide)) return;

                        OldAeroPeekHiddenWindows = new List<IntPtr>(CustomAeroPeekHiddenWindows);
                        LastCustomAeroPeekActivityTime = DateTime.Now;

                        try
                        {
                            // setup TaskList
                            TaskList = Win32.GetITaskbarList();
                        }
                        catch { }

                        if (TaskList == null) return;

                        // change the list to what we want
                        CustomAeroPeekHiddenWindows = new List<IntPtr>(WindowHandlesToHide);
                    }

                    // block taskbar drawing if not hovering the taskbar
                    if (Control.MouseButtons == MouseButtons.None || !TaskbarDock.ShellIntegrationInterface.Taskbar.Mouseover)
                        TaskbarDock.ShellIntegrationInterface.SendCommunication(RequestMessages.Taskbar.SetBlockPainting, (IntPtr)0, (IntPtr)1000);

                    // setup force taskbar redraw until peeked
                    if (CustomAeroPeek_OnFinishedBlockingDrawing == null)
                    {
                        CustomAeroPeek_OnFinishedBlockingDrawing = new Timer();
                        CustomAeroPeek_OnFinishedBlockingDrawing.Interval = 100;
                        CustomAeroPeek_OnFinishedBlockingDrawing.Tick += delegate(object nullsrc, EventArgs nullev)
                        {
                            CustomAeroPeek_OnFinishedBlockingDrawing.Stop();

                            // after the block ends, make sure we redraw
                            Utils.QuickTimer(500, delegate
                            {
                                TaskbarDock.ShellIntegrationInterface.TaskbarList.ForceUpdateTaskbarContents();
                                TaskbarDock.ShellIntegrationInterface.Taskbar.Redraw();
                            });
                            Utils.QuickTimer(1100, delegate
                            {
                                TaskbarDock.ShellIntegrationInterface.TaskbarList.ForceUpdateTaskbarContents();
                                TaskbarDock.ShellIntegrationInterface.Taskbar.Redraw();
                            });
                        };
                    }
                    // setup taskbar painting repeater to make sure we don't allow repaints
                    if (CustomAeroPeek_DisableTaskbarPaintingRepeater == null)
                    {
                        CustomAeroPeek_DisableTaskbarPaintingRepeater = new Timer();
                        CustomAeroPeek_DisableTaskbarPaintingRepeater.Interval = 500;
                        CustomAeroPeek_DisableTaskbarPaintingRepeater.Tick += delegate(object nullsrc, EventArgs nullev)
                        {
                            if (CustomAeroPeekHiddenWindows.Count <= 0 || CustomAeroPeekHiddenWindows_Delay.Count <= 0 || Control.MouseButtons != MouseButtons.None)
                            {
                                // stop repeating if no more peeks.
                                CustomAeroPeek_DisableTaskbarPaintingRepeater.Enabled = false;
                            }
                            else
                            {
                                // block painting of taskbar contents if aero peek is active
                                TaskbarDock.ShellIntegrationInterface.SendCommunication(RequestMessages.Taskbar.SetBlockPainting, (IntPtr)0, (IntPtr)600);

                                // refresh blocker every time
                                CustomAeroPeek_OnFinishedBlockingDrawing.Enabled = false;
                                CustomAeroPeek_OnFinishedBlockingDrawing.Interval = 700;
                                CustomAeroPeek_OnFinishedBlockingDrawing.Enabled = true;
                            }
                        };
                    }
                    CustomAeroPeek_DisableTaskbarPaintingRepeater.Enabled = WindowHandlesToHide.Count > 0;

                    // this is a backup to make sure the taskbar is redrawn if the user never unpeeks.
                    CustomAeroPeek_OnFinishedBlockingDrawing.Enabled = false;
                    CustomAeroPeek_OnFinishedBlockingDrawing.Interval = 1100; 
                    CustomAeroPeek_OnFinishedBlockingDrawing.Enabled = true;

                    // loop and show windows
                    bool DidChangeAnyWindows = false;

                    foreach (IntPtr Wnd in OldAeroPeekHiddenWindows)
                    {
                        // ignore windows that should stay hidden
                        if (WindowHandlesToHide.Contains(Wnd)) continue;

                        DidChangeAnyWindows = true;

                        TaskList.AddTab(Wnd);
                        Trace.WriteLine("CUSTOMPEEK Showing: " + Win32.GetWindowText(Wnd));
                    }

                    int Delay = 1;
                    if (DidChangeAnyWindows && WindowHandlesToHide.Count >= 0)
                    {
                        // give enough time to activate before hiding
                        Delay = 10;
                    }

                    // hide the windows after a short delay
                    Utils.QuickTimer(Delay, delegate()
                    {
                        LastCustomAeroPeekActivityTime = DateTime.Now;

                        // loop and hide windows
                        foreach (IntPtr Wnd in WindowHandlesToHide)
                        {
                            if(!CustomAeroPeekHiddenWindows.Contains(Wnd)) continue;

                            // only hide windows that we want hidden.
                            if (!CustomAeroPeekHiddenWindows_Delay.Contains(Wnd)) continue;

                            TaskList.DeleteTab(Wnd);
                            Trace.WriteLine("CUSTOMPEEK Hiding: " + Win32.GetWindowText(Wnd));
                        }
                        LastCustomAeroPeekActivityTime = DateTime.Now;
                            
                        Trace.WriteLine("CUSTOMPEEK -----------------------------");
                    });
                }
                catch (Exception ex)
                {
                    Error.Log("CUSTOMPEEK FAILURE", ex);

                    Trace.WriteLine("CUSTOMPEEK FAILURE: " + ex.Message + ex.StackTrace.Replace("\r", " ").Replace("\n", ""));
                    Trace.WriteLine("CUSTOMPEEK -----------------------------");
                }

                LastCustomAeroPeekActivityTime = DateTime.Now;
            }
            /// <summary>
            /// Disables custom aero peek
            /// </summary>
            public static void DisableCustomAeroPeek()
            {
                EnableCustomAeroPeek(new List<IntPtr>());
            }

            private static void DetectVisibilityChange()
            {
                bool Visible = AeroPeek.Visible;
                if (_Visible == Visible) return;

                _Visible = Visible;
                if (VisibleChanged != null) VisibleChanged();
            }
            private static bool _Visible = false;

            static AeroPeek()
            {                
                Notifications.AeroPeekMouseoverChanged += delegate(){
                    if (MouseoverChanged != null) MouseoverChanged();
                };
                Notifications.AeroPeekOpacityChanged += Notifications_AeroPeekOpacityChanged;
            }

            private static void Notifications_AeroPeekOpacityChanged()
            {
                if (OpacityChanged != null) OpacityChanged();
                DetectVisibilityChange();
            }
        }
    }
}
