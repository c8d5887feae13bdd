/*
 * Keeps one taskbar item's pinned and binned links current, and reacts to changes in its own
 * hover, press, pin and link state. It sends the item's first burst of state events once its
 * bounds are known, and tears the item down once in Dispose. Most of the code is paired helpers
 * that attach or detach this instance's handlers on static events of Taskbar, TaskbarList,
 * PopupsAndSettings, AppIntegrationInterface, AeroPeek, TaskbarListIcons and Notifications. Each
 * unhook removes a newly built delegate, which works because delegates compare equal by target and
 * method. A static event keeps every subscribed item reachable, so each hook needs a matching
 * unhook.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using RenvaVex.Common;
using System.Diagnostics;
using TaskbarDock.API;
using System.Xml.XPath;
using System.Diagnostics.CodeAnalysis;
using static TaskbarDock.ShellIntegration.Data;
using static TaskbarDock.ShellIntegration.Data.Interop;
using TaskbarDock.ShellIntegration;
using System.Timers;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        public partial class TaskbarItem : IDisposable
        {
            /// <summary>
            /// Rebuilds _PinnedLink and _BinnedLinks from the shell link files found for this
            /// item's Title. Each file is loaded with ShellUtils.LinkUtils.LoadLink and wrapped in
            /// a TaskbarLink of file, resolved target path, arguments and model ID. The old and new
            /// values are compared before they are stored. _BinnedLinksChanged is raised at most
            /// once per call, whether the pinned link, the binned list or both differ.
            /// </summary>
            private void UpdateBinnedLinks()
            {
                // Collects both comparisons into one flag so subscribers see one notification
                // rather than two.
                bool AnyLinksChanged = false;

                //Get pinned link
                string PinnedLinkFile = AppIntegrationInterface.GetPinnedLink(Title);
                // The pinned link's model ID comes from AppIntegrationInterface by Title, while
                // each binned link below takes its model ID from the loaded shell link itself.
                string PinnedLinkModelID = AppIntegrationInterface.GetPinnedLinkID(Title);
                TaskbarDock.ShellUtils.Link PinnedLinkShellLink = ShellUtils.LinkUtils.LoadLink(PinnedLinkFile);
                TaskbarLink PinnedLink = new TaskbarLink(PinnedLinkFile, PinnedLinkShellLink.TargetPathResolved, PinnedLinkShellLink.TargetArguments, PinnedLinkModelID);
                // Compared before the assignment so the previous value is still in _PinnedLink.
                if (!PinnedLink.Equals(_PinnedLink)) AnyLinksChanged = true;
                _PinnedLink = PinnedLink;

                //Get binned links
                List<string> FoundLinkFiles = AppIntegrationInterface.GetBinnedLinks(Title);
                // Built as a new list instead of editing _BinnedLinks in place, so the comparison
                // below still sees the old contents. The field is then swapped to the new
                // reference.
                List<ITaskbarLink> CachedLinks = new List<ITaskbarLink>();
                foreach (string LinkFile in FoundLinkFiles)
                {
                    TaskbarDock.ShellUtils.Link ShellLink = ShellUtils.LinkUtils.LoadLink(LinkFile);
                    TaskbarLink ResultLink = new TaskbarLink(LinkFile, ShellLink.TargetPathResolved, ShellLink.TargetArguments, ShellLink.TargetModelID);
                    CachedLinks.Add(ResultLink);
                }
                // Compared with Utils.ListsEqualAnyOrder, not element by element in sequence.
                if (!Utils.ListsEqualAnyOrder(_BinnedLinks, CachedLinks)) AnyLinksChanged = true;
                _BinnedLinks = CachedLinks;

                // The handler is invoked synchronously on whatever thread called this method.
                if (AnyLinksChanged)
                    if (_BinnedLinksChanged != null)
                        _BinnedLinksChanged(this);
            }

            /// <summary>
            /// Sends the jump-list override notification only while the override is on and the item
            /// is hovered or pressed. A change back to neither hovered nor pressed sends nothing.
            /// The Item argument is ignored in favour of this instance's own state.
            /// </summary>
            private void TaskbarItem_IsMouseoverChanged(ShellIntegrationInterface.TaskbarItem Item)
            {
                if (_JumpListOverrideEnabled)
                    if (this.IsMouseover || this.IsPressed)
                        SendJumpListOverrideNotification();
            }

            /// <summary>
            /// Same test as the mouseover handler, so a press that starts or ends while hovered can
            /// send a second notification.
            /// </summary>
            private void TaskbarItem_IsPressedChanged(ShellIntegrationInterface.TaskbarItem Item)
            {
                if (_JumpListOverrideEnabled)
                    if (this.IsMouseover || this.IsPressed)
                        SendJumpListOverrideNotification();
            }

            /// <summary>
            /// When either tracking mode is on, open links and window handles are refreshed at
            /// once. The refresh is then scheduled again through Utils.QuickTimer with 400 and 600,
            /// so later shell state is picked up too. UpdateIndicatorEnabled runs whether or not
            /// tracking is on.
            /// </summary>
            private void TaskbarItem_IsPinnedChanged(ShellIntegrationInterface.TaskbarItem Item)
            {
                //As soon as we pin an item, our windows (our open windows, that is) should follow..
                if (this.OpenLinksTrackingEnabled || this.OpenWindowHandlesTrackingEnabled)
                {
                    UpdateOpenLinksAndWindowHandles();
                    Utils.QuickTimer(400, UpdateOpenLinksAndWindowHandles);
                    Utils.QuickTimer(600, UpdateOpenLinksAndWindowHandles);
                }

                //Update IndicatorEnabled state
                UpdateIndicatorEnabled();
            }

            /// <summary>
            /// Does the same triple refresh as the pin handler, but queues it through
            /// ShellIntegrationInterface.BeginInvokeUI instead of running it on the raising thread.
            /// UpdateIndicatorEnabled is not called here.
            /// </summary>
            private void TaskbarItem_BinnedLinksChanged(ShellIntegrationInterface.TaskbarItem Item)
            {
                if (this.OpenLinksTrackingEnabled || this.OpenWindowHandlesTrackingEnabled)
                {
                    ShellIntegrationInterface.BeginInvokeUI(
                        () =>
                        {
                            UpdateOpenLinksAndWindowHandles();
                            Utils.QuickTimer(400, UpdateOpenLinksAndWindowHandles);
                            Utils.QuickTimer(600, UpdateOpenLinksAndWindowHandles);
                        }
                    );
                }
            }

            /// <summary>
            /// Explicit accessors over the _Disposed field let Dispose invoke and then clear every
            /// subscriber by setting the field to null.
            /// </summary>
            public event MethodInvoker Disposed
            {
                add { _Disposed += value; }
                remove { _Disposed -= value; }
            }
            /// <summary>
            /// Runs its body at most once: WasRemoved is checked first and set after the internal
            /// events are unhooked. _Removed subscribers are dropped without being invoked.
            /// _Disposed handlers run once and are then cleared, so they cannot be reached through
            /// this item again.
            /// </summary>
            public void Dispose()
            {
                if (WasRemoved) return;

                UnhookInternalEvents();
                WasRemoved = true;

                //Clear Event Handlers
                _Removed = null;

                //Fire Event
                if (_Disposed != null)
                    _Disposed();
                _Disposed = null;
            }

            #region Data Updating
            /// <summary>
            /// Applies only a record whose Title matches this item. For example, an item titled "A"
            /// given data for "B" returns with its bounds, child windows and running state
            /// unchanged. Otherwise the three values are written through their properties.
            /// </summary>
            internal void UpdateFromRawData(ShellIntegration.Data.Interop.TASKBARITEM Data)
            {
                if (Title != Data.Title) return;

                RelativeBounds = Data.Bounds;
                ChildWindows = Data.ChildrenWindows;
                IsRunning = Data.IsRunning;
            }
            #endregion

            #region Initalization
            //Sends the initial events
            internal void SendInitalEvents(bool WasJustAdded)
            {
                //Resend the bounds events if the bounds are already set
                if (WasJustAdded)
                {
                    // For a just-added item, the bounds events are raised again on every such
                    // call, even after the initial events have been sent, but only for bounds that
                    // are non-empty.
                    if (!this.Bounds.IsEmpty)
                        if (_BoundsChanged != null)
                            _BoundsChanged(this);

                    if (!this.ExactBounds.IsEmpty)
                        if (_ExactBoundsChanged != null)
                            _ExactBoundsChanged(this);
                }

                //Otherwise, if we haven't sent any events yet..
                if (SentInitalEvents) return;

                //And the bounds are actually set.. GO
                if (this.Bounds.IsEmpty) return;

                // The flag is set only once Bounds is non-empty and before any handler runs. Calls
                // made while Bounds is empty return early and leave the burst for a later call,
                // and the burst below is sent at most once per item.
                SentInitalEvents = true;
                // Each state event is raised only when the state differs from its default:
                // scrolled off screen, running, pinned, or at least one child window.
                if (IsScrolledOffScreen)
                    if (_IsScrolledOffScreenChanged != null)
                        _IsScrolledOffScreenChanged(this);
                if (IsRunning)
                    if (_IsRunningChanged != null)
                        _IsRunningChanged(this);
                if (IsPinned)
                    if (_IsPinnedChanged != null)
                        _IsPinnedChanged(this);
                if (ChildWindows.Count > 0)
                    if (_ChildWindowsChanged != null)
                        _ChildWindowsChanged(this);
                // Icon and badge refresh requests are raised unconditionally as part of the first
                // burst.
                if (_IconNeedsUpdating != null)
                    _IconNeedsUpdating(this);
                if (_BadgeNeedsUpdating != null)
                    _BadgeNeedsUpdating(this);
            }
            #endregion

            /// <summary>
            /// Deletes the global atom held in _CommunicationToken; Win32 GlobalDeleteAtom lowers
            /// the atom's reference count. Zero is then stored as the no-token value.
            /// </summary>
            private void RemovejumpListCommutator()
            {
                Win32.GlobalDeleteAtom(_CommunicationToken);
                _CommunicationToken = 0;
            }

            #region Bounds & Mouse State
            /// <summary>
            /// Static, so one value is shared by every TaskbarItem, as are the flyout list, flyout
            /// flag, stopwatch, escape flag, DraggingItem and link ordering counter below.
            /// </summary>
            static bool _IsReady = false;

            /// <summary>
            /// One list instance shared across all items; any code touching it from several threads
            /// must coordinate itself.
            /// </summary>
            private static List<IFlyout> AllGlobalActiveFlyouts = new List<IFlyout>();
            private static bool _GlobalAnyFlyoutsActive = false;
            private static Stopwatch _GlobalActiveFlyoutsWatch = new Stopwatch();
            /// <summary>
            /// Public and static, so any caller can read or reset it.
            /// </summary>
            public static bool LastDismissWasDueToEscape = false;


            //Are we dragging? Is this item hovereed over...
            public static ShellIntegrationInterface.TaskbarItem DraggingItem = null;

            /// <summary>
            /// The ways a window can be acted on, including MinimizeIfActive and an explicit
            /// DoNothing.
            /// </summary>
            private enum WindowAction { Activate, Close, Minimize, MinimizeIfActive, DoNothing }

            /// <summary>
            /// Starts at 1 and is shared across items rather than counted per item.
            /// </summary>
            private static int _OpenLinkLiveOrdering = 1;
            #endregion

            #region Event Routing

            #region Helper Functions

            #region JumpList/Override Functions

            /// <summary>
            /// The TaskbarItem parameter is ignored; the subscription is always for this instance's
            /// Taskbar_BoundsChanged.
            /// </summary>
            private void HookTaskbarBoundsChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.BoundsChanged += new MethodInvoker(Taskbar_BoundsChanged);
            }
            /// <summary>
            /// Removes one matching subscription. Two hook calls leave two, so one unhook still
            /// leaves the handler attached.
            /// </summary>
            private void UnhookTaskbarBoundsChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.BoundsChanged -= new MethodInvoker(Taskbar_BoundsChanged);
            }

            #region Shell Icon Details Change, Grab relative bounds
            /// <summary>
            /// Despite the name, this attaches Notifications_TaskbarListIconDrawn to the static
            /// TaskbarListIconDrawn event; H_ with the same name undoes it.
            /// </summary>
            private void TaskbarItem_IsReadyChanged_IconDrawn(TaskbarItem e)
            {
                TaskbarDock.ShellIntegration.Notifications.TaskbarListIconDrawn += new TaskbarDock.ShellIntegration.Notifications.TaskbarListIconDrawnHandler(Notifications_TaskbarListIconDrawn);
            }
            /// <summary>
            /// Detaches the handler attached by the method above.
            /// </summary>
            private void H_TaskbarItem_IsReadyChanged_IconDrawn(TaskbarItem e)
            {
                TaskbarDock.ShellIntegration.Notifications.TaskbarListIconDrawn -= new TaskbarDock.ShellIntegration.Notifications.TaskbarListIconDrawnHandler(Notifications_TaskbarListIconDrawn);
            }
            #endregion
            #region Shell Appearance Change (eg. hide/show, taskbar relevant bounds change), Grab exact bounds
            /// <summary>
            /// Attaches Taskbar_DraggingChanged to the static taskbar dragging event.
            /// </summary>
            private void HookTaskbarDraggingChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.DraggingChanged += new MethodInvoker(Taskbar_DraggingChanged);
            }
            private void UnhookTaskbarDraggingChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.DraggingChanged -= new MethodInvoker(Taskbar_DraggingChanged);
            }
            /// <summary>
            /// Attaches Taskbar_PressedChanged to the static taskbar pressed event.
            /// </summary>
            private void HookTaskbarPressedChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.PressedChanged += new MethodInvoker(Taskbar_PressedChanged);
            }
            private void UnhookTaskbarPressedChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.PressedChanged -= new MethodInvoker(Taskbar_PressedChanged);
            }
            /// <summary>
            /// Attaches the enter-detect handler to TaskbarList's mouseover title event for
            /// entering an item.
            /// </summary>
            private void TaskbarItem_MouseoverChanged_CheckRelBounds_EnterDetect(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarList.MouseoverItemTitleChanged_EnterDetect += new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_EnterDetect);
            }
            private void H_TaskbarItem_MouseoverChanged_CheckRelBounds_EnterDetect(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarList.MouseoverItemTitleChanged_EnterDetect -= new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_EnterDetect);
            }
            /// <summary>
            /// Attaches the leave-detect handler to the matching leave event; it is hooked and
            /// unhooked apart from the enter pair.
            /// </summary>
            private void TaskbarItem_MouseoverChanged_CheckRelBounds_LeaveDetect(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarList.MouseoverItemTitleChanged_LeaveDetect += new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_LeaveDetect);
            }
            private void H_TaskbarItem_MouseoverChanged_CheckRelBounds_LeaveDetect(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarList.MouseoverItemTitleChanged_LeaveDetect -= new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_LeaveDetect);
            }
            #region Shell Relative Position Change - Update popup screen-space locations
            /// <summary>
            /// Unlike the helpers around it, this subscribes nothing and recomputes popup locations
            /// at once.
            /// </summary>
            private void TaskbarItem_HideShowOrRelBounds_UpdatePopupPos(TaskbarItem e)
            {
                UpdatePopupLocations();
            }
            #endregion
            #endregion
            #region No Window State (IsRunning changed) - Delete popup
            /// <summary>
            /// Also acts directly, dropping all of this item's popups with no state check.
            /// </summary>
            private void TaskbarItem_IsRunningChanged_DeletePopup(TaskbarItem item)
            {
                this.RemoveAllPopups();
            }
            #endregion
            #region Instance Mode Window State - Update popup content
            /// <summary>
            /// PopupItemChanged and PopupItemInfoChanged both route to
            /// PopupsAndSettings_UpdatePopup, so hooking both makes either event run the same
            /// update.
            /// </summary>
            private void TaskbarItem_UpdatePopup(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemChanged += new EventHandler(PopupsAndSettings_UpdatePopup);
            }
            /// <summary>
            /// Removes only the PopupItemChanged subscription; the info-changed one needs its own
            /// unhook.
            /// </summary>
            private void H_TaskbarItem_UpdatePopup(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemChanged -= new EventHandler(PopupsAndSettings_UpdatePopup);
            }
            /// <summary>
            /// Second source for PopupsAndSettings_UpdatePopup.
            /// </summary>
            private void TaskbarItem_UpdatePopup_CM_InfoChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemInfoChanged += new EventHandler(PopupsAndSettings_UpdatePopup);
            }
            private void H_TaskbarItem_UpdatePopup_CM_InfoChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemInfoChanged -= new EventHandler(PopupsAndSettings_UpdatePopup);
            }
            /// <summary>
            /// Second pair of popup events; both are routed to PopupsAndSettings_UpdatePopup2
            /// instead.
            /// </summary>
            private void UpdatePopup2(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemChanged2 += new EventHandler(PopupsAndSettings_UpdatePopup2);
            }
            private void H_UpdatePopup2(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemChanged2 -= new EventHandler(PopupsAndSettings_UpdatePopup2);
            }
            /// <summary>
            /// PopupItemInfoChanged2 shares PopupsAndSettings_UpdatePopup2 with PopupItemChanged2.
            /// </summary>
            private void TaskbarItem_ItemChanged2_UpdatePopup_CM_InfoChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemInfoChanged2 += new EventHandler(PopupsAndSettings_UpdatePopup2);
            }
            private void H_TaskbarItem_ItemChanged2_UpdatePopup_CM_InfoChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.PopupItemInfoChanged2 -= new EventHandler(PopupsAndSettings_UpdatePopup2);
            }

            #region Popup Settings State - Update popup content
            /// <summary>
            /// SettingsItemChanged and SettingsItemInfoChanged both feed
            /// PopupsAndSettings_UpdateSettings; each has its own hook and unhook.
            /// </summary>
            private void HookSettingsItemChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.SettingsItemChanged += new EventHandler(PopupsAndSettings_UpdateSettings);
            }
            private void UnhookSettingsItemChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.SettingsItemChanged -= new EventHandler(PopupsAndSettings_UpdateSettings);
            }
            /// <summary>
            /// Second source for the settings handler.
            /// </summary>
            private void HookSettingsItemInfoChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.SettingsItemInfoChanged += new EventHandler(PopupsAndSettings_UpdateSettings);
            }
            private void UnhookSettingsItemInfoChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.PopupsAndSettings.SettingsItemInfoChanged -= new EventHandler(PopupsAndSettings_UpdateSettings);
            }
            #endregion

            #region Pinned Items Changed - Update PinnedLink
            /// <summary>
            /// Attaches to the static AppIntegrationInterface.PinnedItemsChanged event, which is
            /// raised once for the whole application, not per item.
            /// </summary>
            private void HookPinnedItemsChanged(TaskbarItem e)
            {
                AppIntegrationInterface.PinnedItemsChanged += new MethodInvoker(AppIntegrationInterface_PinnedItemsChanged);
            }
            private void UnhookPinnedItemsChanged(TaskbarItem e)
            {
                AppIntegrationInterface.PinnedItemsChanged -= new MethodInvoker(AppIntegrationInterface_PinnedItemsChanged);
            }
            #endregion
            #region Binned Items Changed - Update BinsLinks
            /// <summary>
            /// Counterpart for binned-item changes on AppIntegrationInterface.
            /// </summary>
            private void HookBinnedItemsChanged(TaskbarItem e)
            {
                AppIntegrationInterface.BinnedItemsChanged += new MethodInvoker(AppIntegrationInterface_BinnedItemsChanged);
            }
            private void UnhookBinnedItemsChanged(TaskbarItem e)
            {
                AppIntegrationInterface.BinnedItemsChanged -= new MethodInvoker(AppIntegrationInterface_BinnedItemsChanged);
            }
            #endregion

            #region Aero Peek Overlay Opacity Changed - Trigger Mouseover
            /// <summary>
            /// Attaches AeroPeek_OpacityChanged to the static Aero Peek opacity event.
            /// </summary>
            private void G_AeroPeekOverlayOpacityChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.AeroPeek.OpacityChanged += new MethodInvoker(AeroPeek_OpacityChanged);
            }
            private void H_AeroPeekOverlayOpacityChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.AeroPeek.OpacityChanged -= new MethodInvoker(AeroPeek_OpacityChanged);
            }
            #endregion

            #region Taskbar Mouse State_Hovering Changed - Update MouseLeftTaskbar and Recalc Opacity
            /// <summary>
            /// Despite the name, this attaches Taskbar_HoveringChanged to the taskbar's hovering
            /// event.
            /// </summary>
            private void TaskbarItem_HideShowChanged_UpdateMouseLeftTaskbar(TaskbarItem i)
            {
                ShellIntegrationInterface.Taskbar.HoveringChanged += new MethodInvoker(Taskbar_HoveringChanged);
            }
            private void H_TaskbarItem_HideShowChanged_UpdateMouseLeftTaskbar(TaskbarItem i)
            {
                ShellIntegrationInterface.Taskbar.HoveringChanged -= new MethodInvoker(Taskbar_HoveringChanged);
            }
            #endregion
            #region Taskbar Edge Changed - Set EdgeLast and Retrigger Bounds event
            /// <summary>
            /// Attaches Taskbar_EdgeChanged to the taskbar edge event.
            /// </summary>
            private void G_TaskbarItem_ItemChanged_EdgeChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.EdgeChanged += new MethodInvoker(Taskbar_EdgeChanged);
            }
            private void H_TaskbarItem_ItemChanged_EdgeChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.EdgeChanged -= new MethodInvoker(Taskbar_EdgeChanged);
            }
            #endregion
            #region Taskbar Mode Changed - Set TaskbarModelLast and Retrigger Bounds even
            /// <summary>
            /// Attaches Taskbar_TaskbarModeChanged to the taskbar mode event.
            /// </summary>
            private void G_TaskbarItem_ItemChanged_TaskbarModeChanged(TaskbarItem i)
            {
                ShellIntegrationInterface.Taskbar.TaskbarModeChanged += new MethodInvoker(Taskbar_TaskbarModeChanged);
            }
            private void H_TaskbarItem_ItemChanged_TaskbarModeChanged(TaskbarItem i)
            {
                ShellIntegrationInterface.Taskbar.TaskbarModeChanged -= new MethodInvoker(Taskbar_TaskbarModeChanged);
            }
            #endregion

            #region TaskbarListIcons Cache Reset - Retrigger on next Anim
            /// <summary>
            /// Attaches to the TaskbarListIcons cache-reset event.
            /// </summary>
            private void G_TaskbarItem_ItemChanged_TaskbarListIconsCacheReset(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarListIcons.TaskbarListIconsCacheReset += new MethodInvoker(TaskbarListIcons_TaskbarListIconsCacheReset);
            }
            private void H_TaskbarItem_ItemChanged_TaskbarListIconsCacheReset(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarListIcons.TaskbarListIconsCacheReset -= new MethodInvoker(TaskbarListIcons_TaskbarListIconsCacheReset);
            }
            #endregion

            #endregion

            #endregion

            #endregion

            #region Event Hookup Helpers
            #region Monitor TaskbarAPI
            /// <summary>
            /// Listens to TaskbarList bounds changes, distinct from the Taskbar bounds event hooked
            /// earlier.
            /// </summary>
            private void EventChain_MonitorTaskbarAPI_Bounds(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarList.BoundsChanged += new MethodInvoker(TaskbarList_BoundsChanged);
            }
            private void EventChain_UnmonitorTaskbarAPI_Bounds(TaskbarItem e)
            {
                ShellIntegrationInterface.TaskbarList.BoundsChanged -= new MethodInvoker(TaskbarList_BoundsChanged);
            }
            #endregion
            #endregion
            #region Monitor Settings
            /// <summary>
            /// Attaches Taskbar_SettingsChanged to the taskbar settings event.
            /// </summary>
            private void EventChain_MonitorTaskbarAPI_SettingsChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.SettingsChanged += new MethodInvoker(Taskbar_SettingsChanged);
            }


            /// <summary>
            /// Must mirror the hook above to release this instance from the static event.
            /// </summary>
            private void EventChain_UnmonitorTaskbarAPI_SettingsChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.SettingsChanged -= new MethodInvoker(Taskbar_SettingsChanged);
            }
            #endregion

            #region Monitor Hotkeys
            /// <summary>
            /// Uses the event's own delegate type, HotkeyChordLaunchedEventEventHandler, rather
            /// than MethodInvoker.
            /// </summary>
            private void HookHotkeyChordLaunched(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.HotkeyChordLaunched += new ShellIntegrationInterface.Taskbar.HotkeyChordLaunchedEventEventHandler(Taskbar_HotkeyChordLaunched);
            }
            private void UnhookHotkeyChordLaunched(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.HotkeyChordLaunched -= new ShellIntegrationInterface.Taskbar.HotkeyChordLaunchedEventEventHandler(Taskbar_HotkeyChordLaunched);
            }
            /// <summary>
            /// Uses HotkeyShowBinEventHandler, the event's declared delegate type.
            /// </summary>
            private void HookHotkeyShowBin(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.HotkeyShowBin += new ShellIntegrationInterface.Taskbar.HotkeyShowBinEventHandler(Taskbar_HotkeyShowBin);
            }
            private void UnhookHotkeyShowBin(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.HotkeyShowBin -= new ShellIntegrationInterface.Taskbar.HotkeyShowBinEventHandler(Taskbar_HotkeyShowBin);
            }
            #endregion

            #region OverlayIconHost/Refresh
            /// <summary>
            /// Attaches Taskbar_StatNotifyEvent through StatNotifyEventHandler.
            /// </summary>
            private void HookStatNotifyEvent(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.StatNotifyEvent += new ShellIntegrationInterface.Taskbar.StatNotifyEventHandler(Taskbar_StatNotifyEvent);
            }
            private void UnhookStatNotifyEvent(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.StatNotifyEvent -= new ShellIntegrationInterface.Taskbar.StatNotifyEventHandler(Taskbar_StatNotifyEvent);
            }
            #endregion

            #region Overlays
            /// <summary>
            /// Attaches Taskbar_OverlayIconChanged through OverlayIconChangedEventHandler.
            /// </summary>
            private void HookOverlayIconChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.OverlayIconChanged += new ShellIntegrationInterface.Taskbar.OverlayIconChangedEventHandler(Taskbar_OverlayIconChanged);
            }
            private void UnhookOverlayIconChanged(TaskbarItem e)
            {
                ShellIntegrationInterface.Taskbar.OverlayIconChanged -= new ShellIntegrationInterface.Taskbar.OverlayIconChangedEventHandler(Taskbar_OverlayIconChanged);
            }
            #endregion

            #region Ready State Changed
            /// <summary>
            /// Subscribes to this item's own IsReadyChanged event, not a static one, so it does not
            /// keep the item alive from outside.
            /// </summary>
            private void G_TaskbarItem_IsReadyChanged(TaskbarItem e)
            {
                IsReadyChanged += new MethodInvoker(TaskbarItem_IsReadyChanged);
            }
            private void H_TaskbarItem_IsReadyChanged(TaskbarItem e)
            {
                IsReadyChanged -= new MethodInvoker(TaskbarItem_IsReadyChanged);
            }
            #endregion
            #endregion
        }
    }
}
