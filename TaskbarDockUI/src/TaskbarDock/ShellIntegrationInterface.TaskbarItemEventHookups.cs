// WINDOWS VISTA & 7 TASKBAR/GLASS INTERFACE

// *******************************************************************

using System;
using System.Windows.Forms;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        public partial class TaskbarItem : IDisposable
        {
            /// <summary>Called by ShellIntegrationInterface.TaskbarItems</summary>
            internal TaskbarItem(TaskbarDock.ShellIntegration.Data.Interop.TASKBARITEM Data)
            {
                //Initial Data

                //Title
                foreach (char c in System.IO.Path.GetInvalidPathChars()) Data.Title = Data.Title.Replace(c.ToString(), ""); // Removes invalid path characters (so flyouts can work)
                // Title is taken from the stripped value, so every handler below that compares an
                // incoming title with Title uses the name without invalid path characters.
                Title = Data.Title;

                // Runs after Title is set and before IsSpacer and the pinned state are worked out,
                // so those steps see the data it has applied.
                UpdateFromRawData(Data); // Needed for UpdateUnpinnedIconAutogenLink

                // The match is case-insensitive and ignores surrounding whitespace: a title of "
                // SPACER " makes the item a spacer, while "Spacer1" does not.
                IsSpacer = Title.Trim().ToLower() == "Spacer".ToLower();

                // Binned links are refreshed before the pinned state is read.
                UpdateBinnedLinks();
                // Writes the backing field rather than the IsPinned property, so whatever the
                // property setter does is skipped during construction.
                _IsPinned = IsPinnedCurrent;

                //*** Event hookups ***

                // Hook Bounds updater
                Created += (e) => { Taskbar.BoundsChanged += new MethodInvoker(Taskbar_BoundsChanged); };
                Removed += (e) => { Taskbar.BoundsChanged -= new MethodInvoker(Taskbar_BoundsChanged); };

                // Hook taskbarlist bounds updater
                Created += (e) => { TaskbarList.BoundsChanged += new MethodInvoker(TaskbarList_BoundsChanged); };
                Removed += (e) => { TaskbarList.BoundsChanged -= new MethodInvoker(TaskbarList_BoundsChanged); };

                // Hook RelativeExactBounds detector
                Created += (e) => { ShellIntegration.Notifications.TaskbarListIconDrawn += new ShellIntegration.Notifications.TaskbarListIconDrawnHandler(Notifications_TaskbarListIconDrawn); };
                Removed += (e) => { ShellIntegration.Notifications.TaskbarListIconDrawn -= new ShellIntegration.Notifications.TaskbarListIconDrawnHandler(Notifications_TaskbarListIconDrawn); };

                // Hook dragging updater
                Created += (e) => { Taskbar.DraggingChanged += new MethodInvoker(Taskbar_DraggingChanged); };
                Removed += (e) => { Taskbar.DraggingChanged -= new MethodInvoker(Taskbar_DraggingChanged); };

                // Hook pressed updater
                Created += (e) => { Taskbar.PressedChanged += new MethodInvoker(Taskbar_PressedChanged); };
                Removed += (e) => { Taskbar.PressedChanged -= new MethodInvoker(Taskbar_PressedChanged); };

                // Hook enter detected
                Created += (e) => { TaskbarList.MouseoverItemTitleChanged_EnterDetect += new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_EnterDetect); };
                Removed += (e) => { TaskbarList.MouseoverItemTitleChanged_EnterDetect -= new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_EnterDetect); };

                // Hook leave detected
                Created += (e) => { TaskbarList.MouseoverItemTitleChanged_LeaveDetect += new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_LeaveDetect); };
                Removed += (e) => { TaskbarList.MouseoverItemTitleChanged_LeaveDetect -= new MethodInvoker(TaskbarList_MouseoverItemTitleChanged_LeaveDetect); };

                // Hook exact bounds updater
                ExactBoundsChanged += (e) => { UpdatePopupLocations(); }; // Otherwise popups will get caught up offset on those edge changes

                // Hook popups removal
                Removed += (e) => { RemoveAllPopups(); };

                // Hook UpdatePopup Events
                // Listens for TaskbarItem.Created (or for Global settings ini item changes), and hooks other correct events
                // ItemChanged (for OpenLinks, OpenWindowHandles)
                Created += (e) => { PopupsAndSettings.PopupItemChanged += new EventHandler(PopupsAndSettings_UpdatePopup); };
                Removed += (e) => { PopupsAndSettings.PopupItemChanged -= new EventHandler(PopupsAndSettings_UpdatePopup); };
                // ItemInfoChanged (Used for IsPinned, Icon, AutogenLink)
                Created += (e) => { PopupsAndSettings.PopupItemInfoChanged += new EventHandler(PopupsAndSettings_UpdatePopup); };
                Removed += (e) => { PopupsAndSettings.PopupItemInfoChanged -= new EventHandler(PopupsAndSettings_UpdatePopup); };

                // Hook UpdatePopup2 Events
                // When some *other* taskbar item has changed, but we still need to update the popup(flyout) settings to get data from said other taskbar item
                // In this case we would use _PopupItemChanged2 events

                // ItemChanged
                Created += (e) => { PopupsAndSettings.PopupItemChanged2 += new EventHandler(PopupsAndSettings_UpdatePopup2); };
                Removed += (e) => { PopupsAndSettings.PopupItemChanged2 -= new EventHandler(PopupsAndSettings_UpdatePopup2); };
                // ItemInfoChanged
                Created += (e) => { PopupsAndSettings.PopupItemInfoChanged2 += new EventHandler(PopupsAndSettings_UpdatePopup2); };
                Removed += (e) => { PopupsAndSettings.PopupItemInfoChanged2 -= new EventHandler(PopupsAndSettings_UpdatePopup2); };

                // Hook UpdateSettingsPanel
                //ItemChanged
                Created += (e) => { PopupsAndSettings.SettingsItemChanged += new EventHandler(PopupsAndSettings_UpdateSettings); };
                Removed += (e) => { PopupsAndSettings.SettingsItemChanged -= new EventHandler(PopupsAndSettings_UpdateSettings); };
                //ItemInfoChanged (used for Position)
                Created += (e) => { PopupsAndSettings.SettingsItemInfoChanged += new EventHandler(PopupsAndSettings_UpdateSettings); };
                Removed += (e) => { PopupsAndSettings.SettingsItemInfoChanged -= new EventHandler(PopupsAndSettings_UpdateSettings); };

                //Update jumplist when pinned item changes
                Created += (e) => { AppIntegrationInterface.PinnedItemsChanged += new MethodInvoker(AppIntegrationInterface_PinnedItemsChanged); };
                Removed += (e) => { AppIntegrationInterface.PinnedItemsChanged -= new MethodInvoker(AppIntegrationInterface_PinnedItemsChanged); };

                //Update jumplist when binned items add/remove
                Created += (e) => { AppIntegrationInterface.BinnedItemsChanged += new MethodInvoker(AppIntegrationInterface_BinnedItemsChanged); };
                Removed += (e) => { AppIntegrationInterface.BinnedItemsChanged -= new MethodInvoker(AppIntegrationInterface_BinnedItemsChanged); };

                // Hook mouseover and pressed state
                IsMouseoverChanged += new ItemChangedHandler(TaskbarItem_IsMouseoverChanged);
                IsPressedChanged += new ItemChangedHandler(TaskbarItem_IsPressedChanged);

                // Hook aero peek opacity
                Created += (e) => { AeroPeek.OpacityChanged += new MethodInvoker(AeroPeek_OpacityChanged); };
                Removed += (e) => { AeroPeek.OpacityChanged -= new MethodInvoker(AeroPeek_OpacityChanged); };

                // Hook taskbar hovering
                Created += (e) => { Taskbar.HoveringChanged += new MethodInvoker(Taskbar_HoveringChanged); };
                Removed += (e) => { Taskbar.HoveringChanged -= new MethodInvoker(Taskbar_HoveringChanged); };

                // Hook taskbar edge
                Created += (e) => { Taskbar.EdgeChanged += new MethodInvoker(Taskbar_EdgeChanged); };
                Removed += (e) => { Taskbar.EdgeChanged -= new MethodInvoker(Taskbar_EdgeChanged); };

                // Hook binned links and pinned state
                BinnedLinksChanged += new ItemChangedHandler(TaskbarItem_BinnedLinksChanged);
                IsPinnedChanged += new ItemChangedHandler(TaskbarItem_IsPinnedChanged);

                // Hook taskbar mode
                Created += (e) => { Taskbar.TaskbarModeChanged += new MethodInvoker(Taskbar_TaskbarModeChanged); };
                Removed += (e) => { Taskbar.TaskbarModeChanged -= new MethodInvoker(Taskbar_TaskbarModeChanged); };

                // Hook icon cache reset
                Created += (e) => { TaskbarListIcons.TaskbarListIconsCacheReset += new MethodInvoker(TaskbarListIcons_TaskbarListIconsCacheReset); };
                Removed += (e) => { TaskbarListIcons.TaskbarListIconsCacheReset -= new MethodInvoker(TaskbarListIcons_TaskbarListIconsCacheReset); };

                // Hook taskbar settings
                Created += (e) => { Taskbar.SettingsChanged += new MethodInvoker(Taskbar_SettingsChanged); };
                Removed += (e) => { Taskbar.SettingsChanged -= new MethodInvoker(Taskbar_SettingsChanged); };

                // Hook hotkeys
                Created += (e) => { Taskbar.HotkeyChordLaunched += new Taskbar.HotkeyChordLaunchedEventEventHandler(Taskbar_HotkeyChordLaunched); };
                Removed += (e) => { Taskbar.HotkeyChordLaunched -= new Taskbar.HotkeyChordLaunchedEventEventHandler(Taskbar_HotkeyChordLaunched); };
                Created += (e) => { Taskbar.HotkeyShowBin += new Taskbar.HotkeyShowBinEventHandler(Taskbar_HotkeyShowBin); };
                Removed += (e) => { Taskbar.HotkeyShowBin -= new Taskbar.HotkeyShowBinEventHandler(Taskbar_HotkeyShowBin); };

                // Hook stat notifications
                Created += (e) => { Taskbar.StatNotifyEvent += new Taskbar.StatNotifyEventHandler(Taskbar_StatNotifyEvent); };
                Removed += (e) => { Taskbar.StatNotifyEvent -= new Taskbar.StatNotifyEventHandler(Taskbar_StatNotifyEvent); };

                // Hook overlay icons
                Created += (e) => { Taskbar.OverlayIconChanged += new Taskbar.OverlayIconChangedEventHandler(Taskbar_OverlayIconChanged); };
                Removed += (e) => { Taskbar.OverlayIconChanged -= new Taskbar.OverlayIconChangedEventHandler(Taskbar_OverlayIconChanged); };

                // Hook ready state
                Created += (e) => { IsReadyChanged += new MethodInvoker(TaskbarItem_IsReadyChanged); };
                Removed += (e) => { IsReadyChanged -= new MethodInvoker(TaskbarItem_IsReadyChanged); };

                // Raising Created here, after every Created lambda above has been added, attaches
                // this item to the shared Taskbar, TaskbarList, Notifications, PopupsAndSettings,
                // AppIntegrationInterface, AeroPeek and TaskbarListIcons events right away. A
                // Created subscription placed below this line would not run for this item from
                // this call. Each matching Removed lambda builds a new delegate from the same
                // instance method, and delegates with the same target and method compare equal, so
                // the -= detaches the handler that Created attached.
                if (_Created != null) _Created(this);
            }

            #region "Main"

            private void TaskbarItem_IsReadyChanged()
            {
                // A ready-state change only triggers a recompute of whether the indicator is
                // enabled.
                UpdateIndicatorEnabled();
            }



            void Taskbar_OverlayIconChanged(IntPtr hwndOverlayIconChanged)
            {
                // Overlay changes arrive for every window on the taskbar; only a handle listed in
                // this item's OpenWindowHandles is handled here.
                if (OpenWindowHandles.Contains(hwndOverlayIconChanged))
                {
                    // OverlayIconChanged is raised only when UpdateOverlayIcon returns true for
                    // that handle; a false result leaves listeners unnotified.
                    if (UpdateOverlayIcon(hwndOverlayIconChanged)) if (_OverlayIconChanged != null) _OverlayIconChanged(this);
                }
            }

            void Taskbar_StatNotifyEvent(int EventType, int EventSubType)
            {
                // Stat notifications are passed on without filtering, so with three items alive
                // each taskbar notification is re-raised three times, once per item.
                if (_StatNotifyEvent != null) _StatNotifyEvent(EventType, EventSubType);
            }

            void Taskbar_HotkeyChordLaunched(string TaskbarIconTitle, int BinIconIndex)
            {
                // The hotkey is broadcast to all items, and only the item whose Title equals the
                // launched title re-raises it with the bin index.
                if (TaskbarIconTitle != Title) return;
                if (_HotkeyChordLaunched != null) _HotkeyChordLaunched(TaskbarIconTitle, BinIconIndex);
            }

            void Taskbar_HotkeyShowBin(string TaskbarIconTitle)
            {
                // Same title filter as the chord hotkey; other items ignore the request.
                if (TaskbarIconTitle != Title) return;
                // A second ActivateFlyouts call is queued through Utils.QuickTimer with a 100 ms
                // delay after this one.
                ActivateFlyouts(); // Toggle flyouts open/close
                Utils.QuickTimer(100, () => ActivateFlyouts());
            }

            void Taskbar_SettingsChanged()
            {
                // Taskbar settings changes only cause the indicator-enabled state to be
                // recomputed.
                UpdateIndicatorEnabled();
            }

            void PopupsAndSettings_UpdatePopup(object sender, EventArgs e)
            {
                // Both PopupItemChanged and PopupItemInfoChanged land here, and only the item the
                // popup is currently showing rebuilds it.
                if (PopupsAndSettings.PopupItemTitle == Title) UpdatePopup();
            }

            void PopupsAndSettings_UpdatePopup2(object sender, EventArgs e)
            {
                // The complement of the handler above: every item except the one named by
                // PopupItemTitle updates its popup, covering popups that draw data from another
                // item.
                if (PopupsAndSettings.PopupItemTitle != Title) UpdatePopup();
            }

            void PopupsAndSettings_UpdateSettings(object sender, EventArgs e)
            {
                // Unlike the popup handlers there is no title check, so every live item updates
                // its settings panel on each settings event.
                UpdateSettingsPanel();
            }

            void Taskbar_BoundsChanged()
            {
                // Bounds, exact bounds and the scrolled-off state are all recomputed from their
                // current values whenever the taskbar moves or resizes.
                Bounds = AbsoluteBounds;
                ExactBounds = AbsoluteExactBounds;
                IsScrolledOffScreen = IsScrolledOffScreenCurrent;
                // Only the taskbar-level change recomputes the indicator; the task-list handler
                // below skips this step.
                UpdateIndicatorEnabled();
            }

            void TaskbarList_BoundsChanged()
            {
                // Same recompute as the taskbar handler, without the indicator update.
                Bounds = AbsoluteBounds;
                ExactBounds = AbsoluteExactBounds;
                IsScrolledOffScreen = IsScrolledOffScreenCurrent;
            }

            void Notifications_TaskbarListIconDrawn(string IconName, System.Drawing.Point IconDrawPosition, System.Drawing.Rectangle FullItemBounds)
            {
                // Every item sees every icon draw; only the draw for this item's title is used.
                if (IconName != Title) return;
                // Draws during or just after the custom Aero Peek are ignored, leaving the
                // previous relative bounds as they were.
                if (AeroPeek.IsCustomAeroPeekActive || AeroPeek.WasCustomAeroPeekVeryRecentlyActive) return;
                // Outside CombineAlways mode the drawn rectangle is not stored and the received
                // flag is cleared.
                if (Taskbar.TaskbarMode != Taskbar.TaskbarModeType.CombineAlways)
                {
                    RelativeExactBoundsReceived = false;
                }
                else
                {
                    RelativeExactBoundsReceived = true;
                    // In CombineAlways mode the full item rectangle from the draw notification
                    // becomes the relative exact bounds.
                    RelativeExactBounds = FullItemBounds;
                }
            }

            void Taskbar_DraggingChanged()
            {
                // Dragging is true only while the taskbar reports a drag and the pointer is over
                // this item; a drag over another item leaves this one false.
                IsDragging = (Taskbar.Dragging && IsMouseover);
            }

            void TaskbarList_MouseoverItemTitleChanged_EnterDetect()
            {
                // Enter and leave detection are both frozen while the taskbar reports any press or
                // this item is pressed, so the hover state held at press time is kept until
                // release.
                if (Taskbar.Pressed != TaskbarIntegration.PressedStatus.None || IsPressed) return; // Do not switch off if itembar pressed
                // Enter only ever sets mouseover true, and only for the item whose title is under
                // the pointer.
                if (TaskbarList.MouseoverItemTitle == Title) IsMouseover = true;
            }

            void TaskbarList_MouseoverItemTitleChanged_LeaveDetect()
            {
                if (Taskbar.Pressed != TaskbarIntegration.PressedStatus.None || IsPressed) return; // Do not switch off if itembar pressed
                // Leave only ever clears mouseover, and only on items whose title is no longer the
                // hovered one.
                if (TaskbarList.MouseoverItemTitle != Title) IsMouseover = false;
            }

            void Taskbar_PressedChanged()
            {
                // An item counts as pressed only if a press is active and its title is the hovered
                // one; releasing clears IsPressed on every item.
                IsPressed = (Taskbar.Pressed != TaskbarIntegration.PressedStatus.None && TaskbarList.MouseoverItemTitle == Title);
                // Mouseover is set here without the press guard used by the enter and leave
                // handlers, so a press change always resyncs hover with the current hovered title.
                IsMouseover = TaskbarList.MouseoverItemTitle == Title; // Useful if this/other flyouts pinned the description
            }

            void AppIntegrationInterface_PinnedItemsChanged()
            {
                // With tracking enabled the new pinned state is read from IsPinnedCurrent at once
                // and assigned through the IsPinned property.
                if (IsPinnedTrackingEnabled) IsPinned = IsPinnedCurrent; else _IsPinned = null; // Force refresh next time property is checked
            }

            void TaskbarListIcons_TaskbarListIconsCacheReset()
            {
                // The handler only raises IconChanged and UnpinnedItemLinkChanged; the work
                // happens in their subscribers.
                if (IconChanged != null) IconChanged(this); // Magically updates icon when needed
                if (UnpinnedItemLinkChanged != null) UnpinnedItemLinkChanged(this); // Updates jumplist links and badges
            }

            void Taskbar_TaskbarModeChanged()
            {
                // A mode change only triggers an indicator recompute; the relative exact bounds
                // are refreshed separately by the next icon draw.
                UpdateIndicatorEnabled();
            }

            void AeroPeek_OpacityChanged()
            {
                // Popup arrows are redrawn only while popups are active; otherwise the opacity
                // change is ignored.
                if (PopupsActive)
                {
                    UpdatePopupArrows();
                }
            }

            void Taskbar_HoveringChanged()
            {
                // Same guard as the Aero Peek handler: hover changes redraw arrows only while
                // popups are active.
                if (PopupsActive) UpdatePopupArrows();
            }

            void Settings_PropertyChanged(SettingsStorage Settings,string Property,object Value)
            {
                // Every settings property change is forwarded as HotkeysChanged with its property
                // name and value; Property is not filtered here.
                if (HotkeysChanged != null) HotkeysChanged(this, Property, Value);
            }

            void Taskbar_EdgeChanged()
            {
                // The relative exact bounds are marked stale at once so the old edge's rectangle
                // is not used while the taskbar settles.
                RelativeExactBoundsReceived = false;
                // A System.Windows.Forms.Timer raises Tick through the message loop of the thread
                // that created it, so the deferred recompute runs on that thread.
                Timer Delay = new Timer();
                Delay.Interval = 2000;
                // The timer stops and disposes itself on its first tick, making it one-shot; each
                // edge change creates its own timer, so two changes in quick succession give two
                // recomputes about 2000 ms after each.
                Delay.Tick +=delegate{
                    Delay.Stop();
                    Delay.Dispose();
                    // After the delay the same recompute as Taskbar_BoundsChanged runs, including
                    // the indicator update.
                    Bounds = AbsoluteBounds;
                    ExactBounds = AbsoluteExactBounds;
                    IsScrolledOffScreen = IsScrolledOffScreenCurrent;
                    UpdateIndicatorEnabled();
                };
                Delay.Start();
            }

            void AppIntegrationInterface_BinnedItemsChanged()
            {
                // Binned links are rebuilt on each add or remove, the same refresh the constructor
                // runs before reading the pinned state.
                UpdateBinnedLinks();
            }

            #endregion
        }
    }
}
