/*
 * Decides when this taskbar item's popup flyouts and settings panel are shown, how opaque they are
 * and where they sit, and triggers the jumplist and Aero Peek by posting mouse messages to the
 * shell's running-apps list window. UpdatePopup works out a target opacity and offset from pin,
 * drag and PopupsAndSettings state, may animate the opacity with a 5 ms timer, and passes each
 * change to TriggerUpdatePopupEvents. That method initializes, positions, shows, hides and
 * uninitializes the flyouts in AllActivePopups and keeps AllGlobalActiveFlyouts in step with them.
 * The GetPopupBounds overloads stack popups outward from the taskbar edge and keep them on screen,
 * and UpdatePopupArrows points the first popup's arrow at the item. UpdateSettingsPanel follows
 * the same initialize, move, fade, uninitialize order for SettingsFlyout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock.API;
using TaskbarDockUI.Controls;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        /// <summary>
        /// Represents an item in the taskbar (pinned or running).
        /// </summary>
        public partial class TaskbarItem : IDisposable
        {
            /// <summary>
            /// Updates everything about the window popup.
            /// </summary>
            private void UpdatePopup()
            {
                // Save state
                double PreviousOpacity = _PopupOpacity;
                // Both the raw target field and the PopupOpacity property are captured, because
                // the target field is overwritten below while the final TriggerUpdatePopupEvents
                // call needs the value the property reported before this update.
                double PreviousOpacityActual = PopupOpacity;

                // Determine what the state should be
                bool ShouldBePopup = IsPinned;
                // An unpinned item may show popups only while something is dragged over it, and
                // only if its generated link path is non-empty and the file exists on disk.
                if (!ShouldBePopup && IsDraggingHovered && _UnpinnedItemAutogenLink != "" && File.Exists(_UnpinnedItemAutogenLink)) ShouldBePopup = true;
                // During an external drag, unpinned items with an existing link also open their
                // popup, except the one whose title matches the recycle bin, in either its
                // localized name or the literal English name.
                if (!ShouldBePopup && Taskbar.ExternalDragging && _UnpinnedItemAutogenLink != "" && File.Exists(_UnpinnedItemAutogenLink))
                    if (Title != Taskbar.RecycleBinLocalizedName && Title != "Recycle Bin") ShouldBePopup = true;
                // An item that is not ready never shows popups, whatever the pin or drag state
                // above decided.
                if (!IsReady) ShouldBePopup = false;
                double OpacityNew = 0;
                // The offset defaults to the current value, so an item that should stay hidden
                // keeps its last offset instead of resetting to zero.
                int OffsetNew = _PopupOffset;
                if (ShouldBePopup)
                {
                    // Popup opacity and offset come from PopupsAndSettings only when that state
                    // names this item by title; otherwise the target stays 0 and the item hides.
                    if (PopupsAndSettings.PopupItemTitle == Title) { OpacityNew = PopupsAndSettings.PopupItemOpacity; OffsetNew = PopupsAndSettings.PopupItemOffset; }
                    // A drag hovering over the item forces full opacity, overriding whatever
                    // opacity PopupsAndSettings gave.
                    if (IsDraggingHovered) {  OpacityNew = 1; OffsetNew = PopupsAndSettings.PopupItemOffset; }
                }
                // These flags compare against the stored target and offset, not the animated
                // value, so they report whether the goal moved.
                bool OpacityChanged = OpacityNew != _PopupOpacity;
                bool OffsetChanged = OffsetNew != _PopupOffset;

                // Prepare smoothing timer
                if (_PopupOpacitySmoothingTimer == null)
                {
                    // The timer is created once, on the first update, and reused afterwards;
                    // Enabled toggles below start and stop the animation.
                    _PopupOpacitySmoothingTimer = new System.Windows.Forms.Timer();
                    _PopupOpacitySmoothingTimer.Interval = 5;
                    _PopupOpacitySmoothingTimer.Tick += (sender, e) =>
                    {
                        double OpacityBefore = PopupOpacity;
                        double d = _PopupOpacity - _PopupOpacitySmoothed;
                        double Delta = 0;
                        // Each tick moves the smoothed value toward the target by a third of the
                        // remaining gap, but by at least Interval/75 (5/75 ≈ 0.067) and never past
                        // the target. From 0 to 1 the values run 0.333, 0.556, 0.704, 0.802, and
                        // then steps of about 0.067 once a third of the gap falls below that
                        // minimum.
                        if (d > 0) Delta =  Math.Min(d, Math.Max(_PopupOpacitySmoothingTimer.Interval * 1 / 75.0, d / 3));
                        if (d < 0) Delta = -Math.Min(Math.Abs(d), Math.Max(_PopupOpacitySmoothingTimer.Interval * 1 / 75.0, Math.Abs(d / 3)));
                        // Reaching the target clears the active flag, so the next smoothed
                        // transition reseeds from its previous opacity instead of continuing from
                        // the current smoothed value.
                        if (d == 0) _PopupOpacitySmoothingActive = false;
                        _PopupOpacitySmoothed += Delta;
                        // Snap sometimes so that it's actually possible to reach 0 and 1, etc... Or else I start getting weird situations:
                        if (_PopupOpacitySmoothed > _PopupOpacity - .001 && _PopupOpacitySmoothed < _PopupOpacity + .001) _PopupOpacitySmoothed = _PopupOpacity;
                        TraceLog.WriteLine("BINNY/UI: UpdatePopup - Tick: " + _PopupOpacitySmoothed + ", opacity is " + PopupOpacity);
                        // The first call reports the change from the value before this tick, so
                        // the init and uninit branches in TriggerUpdatePopupEvents can see a
                        // crossing of zero. DoEvents lets the resulting window changes paint
                        // between calls.
                        TriggerUpdatePopupEvents(OpacityBefore, PopupOpacity != OpacityBefore, false);
                        Application.DoEvents();
                        // The second call passes the current opacity as the previous one with no
                        // change flags, so it only repositions the popups, because
                        // TriggerUpdatePopupEvents forces OffsetChanged to true.
                        TriggerUpdatePopupEvents(PopupOpacity, false, false);
                        Application.DoEvents();
                    };
                }
                // The stored target is updated before the smoothing decision so the timer's tick,
                // which reads _PopupOpacity, heads toward the new value.
                if (OpacityChanged) _PopupOpacity = OpacityNew;

                // Check whether the smoothing is necessary
                if (PreviousOpacity != OpacityNew)
                {
                    // Animation is considered only for full 0↔1 transitions. Any partial opacity
                    // change, such as one driven directly by PopupsAndSettings, is applied
                    // immediately.
                    bool Smoothing = false;
                    if ((PreviousOpacity == 0 && OpacityNew == 1) || (PreviousOpacity == 1 && OpacityNew == 0))
                    {
                        if (Taskbar.Dragging) Smoothing = true;
                        // When no item is named for popups, or the named item is at zero opacity,
                        // this item's own transition is animated.
                        if (PopupsAndSettings.PopupItemTitle == "" || PopupsAndSettings.PopupItemOpacity == 0) Smoothing = true;
                        // A "special" flyout is any globally active flyout that is not one of this
                        // item's AllPopups; while one exists, the drag and popup-state cases above
                        // still decide whether to animate.
                        bool ASpecialFlyoutIsActivated = false;
                        foreach (IFlyout Flyout in AllGlobalActiveFlyouts)
                        if (!AllPopups.Contains(Flyout)) { ASpecialFlyoutIsActivated = true; break; }
                        if (!ASpecialFlyoutIsActivated) Smoothing = true;
                    }
                    // Opening the popup clears the escape flag, so only the dismissal right after
                    // an Escape close skips animation.
                    if (PreviousOpacity == 0 && OpacityNew == 1) LastDismissWasDueToEscape = false;
                    // An external drag with no internal drag always switches instantly, so popups
                    // opened as drop targets appear without delay.
                    if (Smoothing && !Taskbar.Dragging && Taskbar.ExternalDragging) Smoothing = false;
                    // Holding Escape or having just dismissed with Escape also switches instantly,
                    // even when the checks above chose to animate.
                    if (Smoothing && Win32.IsKeyDown(Keys.Escape)) Smoothing = false;
                    if (Smoothing && LastDismissWasDueToEscape) Smoothing = false;
                    
                    if (Smoothing)
                    {
                        // Seeding from the previous opacity happens only when no animation is
                        // running; a reversal mid-animation continues from the current smoothed
                        // value rather than jumping.
                        if (!_PopupOpacitySmoothingActive) _PopupOpacitySmoothed = PreviousOpacity;
                        _PopupOpacitySmoothingActive = true;
                        if (!_PopupOpacitySmoothingTimer.Enabled) _PopupOpacitySmoothingTimer.Enabled = true;
                    } else
                    {
                        // Stopping the timer here leaves _PopupOpacitySmoothed at whatever it last
                        // reached; the next animation reseeds it because the active flag is now
                        // false.
                        _PopupOpacitySmoothingActive = false;
                        _PopupOpacitySmoothingTimer.Enabled = false;
                    }
                }
                // The offset is only adopted while the popup is visible, so a fading-out popup
                // keeps its position instead of jumping to a new offset.
                if (PopupOpacity != 0) _PopupOffset = OffsetNew;

                // Update
                TriggerUpdatePopupEvents(PreviousOpacityActual, OpacityChanged, OffsetChanged);
            }
            /// <summary>
            /// Updates the location of window popups (each event list is the handler for when the item changes that way).
            /// </summary>
            private void TriggerUpdatePopupEvents(double PreviousOpacity, bool OpacityChanged, bool OffsetChanged)
            {
                // Forcing this to true makes every call reposition visible popups, whatever the
                // caller passed.
                OffsetChanged = true;
                if (OpacityChanged) TraceLog.WriteLine("BINNY/UI: TriggerUpdatePopupEvents - " + PopupOpacity + " " + Title);
                // Init marks a transition from hidden to visible and triggers the extra foreground
                // passes at the end of this method.
                bool Init = false;
                if (OpacityChanged && PopupOpacity != 0 && PreviousOpacity == 0)
                {
                    // The init branch runs only when opacity goes from exactly 0 to non-zero; a
                    // change from, say, 0.4 to 0.8 does not reinitialize.
                    Init = true;
                    // The active list is rebuilt before initializing, so every loop below works on
                    // the flyouts that exist at this moment.
                    RefreshActivePopupsList();
                    // Only flyouts that implement IFlyoutInitalizable get the initialize call; the
                    // others are shown as they are.
                    foreach (IFlyout Flyout in AllActivePopups) { IFlyoutInitalizable Initable = Flyout as IFlyoutInitalizable; if (Initable != null) Initable.PopupInitalize(); }
                    // Flyouts are registered globally without duplicates; other items use this
                    // global list to tell whether a special flyout is open, which changes their
                    // smoothing choice.
                    foreach (IFlyout Flyout in AllActivePopups) { if (!AllGlobalActiveFlyouts.Contains(Flyout)) AllGlobalActiveFlyouts.Add(Flyout); UpdateGlobalFlyoutsActive(); }
                    // The popups are raised and then the taskbar above them, repeated so the
                    // taskbar ends up topmost over its own popups.
                    foreach (IFlyout Flyout in AllActivePopups) Flyout.BringToForeground();
                    Taskbar.BringToForeground();
                    // Do it again, just because the first time there's no other windows...
                    foreach (IFlyout Flyout in AllActivePopups) Flyout.BringToForeground();
                    Taskbar.BringToForeground();
                    // The item-level init event fires after the flyouts are initialized and
                    // registered, so handlers can rely on them being ready.
                    if (_PopupInitalize != null) _PopupInitalize(this);
                    foreach (IFlyout Flyout in AllActivePopups) Flyout.BringToForeground();
                    Taskbar.BringToForeground();
                    PopupsActive = true;
                    // Whether the popup opened because of an external drag is recorded once at
                    // init; it keeps the drag catcher active later, even after the drag state
                    // changes.
                    PopupDueToExternalDrag = Taskbar.ExternalDragging;
                    AeroPeekVisibleSinceInitalized = AeroPeek.Visible;
                }

                // Repositioning happens on every call while visible, because OffsetChanged was
                // forced to true above.
                if (PopupOpacity != 0 && OffsetChanged)
                {
                    // Glass wrappers are locked for the whole batch of bound and arrow changes and
                    // unlocked after, so their updates are held between the lock and unlock calls.
                    foreach (FlyoutBubbleWrapper dynFlyout in AllActivePopupsGlass) dynFlyout.LockUpdating();
                    if (_PopupLocationChanged != null) _PopupLocationChanged(this);
                    // Each flyout's bounds are computed from its own current size and its place in
                    // the stack, so a flyout's position depends on those listed before it.
                    foreach (IFlyout Flyout in AllActivePopups) Flyout.Bounds = GetPopupBounds(Flyout.Bounds.Size, Flyout);
                    UpdatePopupArrows();
                    foreach (FlyoutBubbleWrapper dynFlyout in AllActivePopupsGlass) dynFlyout.UnlockUpdating();
                }

                // The extended drag area is shown only while visible and either an internal drag
                // is in progress or the popup was opened by an external drag.
                bool ShowExtendedDragCatcher = PopupOpacity != 0 && (Taskbar.Dragging || PopupDueToExternalDrag);
                if (ShowExtendedDragCatcher)
                {
                    // Each flyout's drag area is set to the same rectangle GetPopupBounds gives
                    // for its placement on the current taskbar edge.
                    foreach (IFlyout Flyout in AllActivePopups)
                    {
                        Rectangle ExtendedDragBounds = new Rectangle();
                        ExtendedDragBounds = GetPopupBounds(Flyout.Bounds.Size, Flyout);
                        if (Taskbar.Edge == DockStyle.Bottom) ExtendedDragBounds.Height = ExtendedDragBounds.Height;
                        else if (Taskbar.Edge == DockStyle.Right) ExtendedDragBounds.Width = ExtendedDragBounds.Width;
                        else if (Taskbar.Edge == DockStyle.Top) { ExtendedDragBounds.Y = ExtendedDragBounds.Y; ExtendedDragBounds.Height = ExtendedDragBounds.Height; }
                        else if (Taskbar.Edge == DockStyle.Left) { ExtendedDragBounds.X = ExtendedDragBounds.X; ExtendedDragBounds.Width = ExtendedDragBounds.Width; }
                        Flyout.ExtendedDragBounds = ExtendedDragBounds;
                    }
                    ExtendedDragCatcherShowing = true;
                } else if (!ShowExtendedDragCatcher && ExtendedDragCatcherShowing)
                {
                    // Clearing to an empty rectangle happens once, when the catcher turns off,
                    // guarded by ExtendedDragCatcherShowing.
                    foreach (IFlyout Flyout in AllActivePopups) Flyout.ExtendedDragBounds = new Rectangle(0, 0, 0, 0);
                    ExtendedDragCatcherShowing = false;
                }

                if (OpacityChanged)
                {
                    // The opacity is read before the change event fires, and that value is applied
                    // to the flyouts after the handlers run.
                    double PopupOpacityTemp = PopupOpacity;
                    if (_PopupOpacityChanged != null) _PopupOpacityChanged(this);
                    foreach (IFlyout Flyout in AllActivePopups)
                    {
                        if (PopupOpacityTemp > 0)
                        {
                            // A non-zero opacity shows the flyout, and zero hides it instead of
                            // leaving a fully transparent window visible. Opacity is only written
                            // when it differs.
                            if (Flyout.Opacity != PopupOpacityTemp) Flyout.Opacity = PopupOpacityTemp;
                            Flyout.Visible = true;
                        } else
                        {
                            Flyout.Visible = false;
                        }
                    }
                }

                // The uninit branch mirrors init: it runs only when opacity goes from non-zero to
                // exactly 0, after the flyouts have already been hidden above.
                if (OpacityChanged && PopupOpacity == 0 && PreviousOpacity != 0)
                {
                    // Flyouts are uninitialized and removed from the global list before the
                    // item-level uninit event, the reverse of the init order.
                    foreach (IFlyout Flyout in AllActivePopups) { IFlyoutInitalizable Initable = Flyout as IFlyoutInitalizable; if (Initable != null) Initable.PopupUninitalize(); }
                    foreach (IFlyout Flyout in AllActivePopups) { if (AllGlobalActiveFlyouts.Contains(Flyout)) AllGlobalActiveFlyouts.Remove(Flyout); UpdateGlobalFlyoutsActive(); }
                    if (_PopupUninitalize != null) _PopupUninitalize(this);
                    PopupsActive = false;
                }

                if (Init)
                {
                    foreach (IFlyout Flyout in AllActivePopups) Flyout.BringToForeground();
                    Taskbar.BringToForeground();
                    // After init, the foreground ordering is applied once now and again from
                    // Utils.QuickTimer with an argument of 1, after this call returns.
                    Utils.QuickTimer(1, new Action(() =>
                    {
                        foreach (IFlyout Flyout in AllActivePopups) Flyout.BringToForeground();
                        Taskbar.BringToForeground();
                    }));
                }
                
                // While a window of class "SysDragImage" exists, the taskbar is raised so it stays
                // above the popups during the drag.
                if (Win32.FindWindow_NoName("SysDragImage", IntPtr.Zero) != IntPtr.Zero)
                {
                    Taskbar.BringToForeground();
                }
                if (Init) Taskbar.BringToForeground();
            }
            /// <summary>
            /// Causes the window popups to all be initalized.
            /// </summary>
            public void ActivateFlyouts()
            {
                Trace.WriteLine("ACTIVATION: Activating " + Title);
                // Each flyout in AllActivePopups is activated in list order, with a trace line
                // naming its type and hash code.
                foreach (var Flyout in AllActivePopups)
                {
                    Trace.WriteLine("ACTIVATION: Activating Flyout " + Flyout.GetType() + Flyout.GetHashCode());
                    Flyout.Activate();
                }
            }
            /// <summary>
            /// Gets the desired bounds of a child window popup of this taskbar item, given the size of the popup window.
            /// </summary>
            /// <param name="SizeOfPopup">The size of the child window popup.</param>
            public Rectangle GetPopupBounds(Size SizeOfPopup)
            { return GetPopupBounds(SizeOfPopup, 0); }
            /// <summary>
            /// Gets the desired bounds of a child window popup of this taskbar item, given the size of the popup window.
            /// </summary>
            /// <param name="SizeOfPopup">The size of the child window popup.</param>
            /// <param name="Flyout">The child window popup to get the desired bounds of.</param>
            public Rectangle GetPopupBounds(Size SizeOfPopup, IFlyout Flyout)
            {
                // A non-zero RequestedSize on the flyout overrides the size passed in; a null
                // flyout throws here.
                Size FlyoutPreferred = Flyout.RequestedSize;
                if (FlyoutPreferred != default(Size)) SizeOfPopup = FlyoutPreferred;
                int AdditionalOffset = 0;
                // Flyouts earlier in AllActivePopups push this one farther from the taskbar. A
                // flyout not in the list is placed after all of them.
                foreach (IFlyout Window in AllActivePopups)
                {
                    if (Window == Flyout) break;
                    if (Taskbar.Edge == DockStyle.Top || Taskbar.Edge == DockStyle.Bottom) AdditionalOffset += Window.Bounds.Height; else AdditionalOffset += Window.Bounds.Width;
                    // Each earlier popup adds its thickness minus 10, so neighbours overlap by 10
                    // pixels. On a bottom taskbar with earlier heights 200 and 150 the offset is
                    // 190 + 140 = 330.
                    AdditionalOffset += -10;
                }
                // The stacking offset is handed to the private overload, which does the edge
                // placement and screen clamping.
                return GetPopupBounds(SizeOfPopup, AdditionalOffset);
            }
            /// <summary>
            /// Gets the desired bounds of a child window popup of this taskbar item, given the size of the popup window.
            /// </summary>
            /// <param name="SizeOfPopup">The size of the child window popup.</param>
            /// <param name="AdditionalOffset">The location of the popup window by default is a static distance away from the location of the taskbar item. Setting this to anything other than 0 will add that distance to the offset by default.</param>
            private Rectangle GetPopupBounds(Size SizeOfPopup, int AdditionalOffset)
            {
                // The rectangle starts at the origin and is moved by Offset, so an edge other than
                // the four handled leaves it at (0, 0).
                Rectangle Pop = new Rectangle(0, 0, SizeOfPopup.Width, SizeOfPopup.Height);
                Size SizeOfPopupHalf = new Size(SizeOfPopup.Width / 2, SizeOfPopup.Height / 2);
                // The popup is centred along the taskbar on the item's centre, using
                // AbsoluteExactBounds.
                Point ItemLocation = new Point((AbsoluteExactBounds.Left + AbsoluteExactBounds.Right) / 2, (AbsoluteExactBounds.Top + AbsoluteExactBounds.Bottom) / 2);
                // PopupOffset is used as an absolute coordinate across the taskbar: on Top the
                // popup starts there and grows away from the edge; on Bottom it ends there, so its
                // height is subtracted first.
                if (Taskbar.Edge == DockStyle.Top)
                    Pop.Offset(ItemLocation.X - SizeOfPopupHalf.Width, PopupOffset + AdditionalOffset);
                else if (Taskbar.Edge == DockStyle.Bottom)
                    Pop.Offset(ItemLocation.X - SizeOfPopupHalf.Width, PopupOffset - SizeOfPopup.Height - AdditionalOffset);
                else if (Taskbar.Edge == DockStyle.Left)
                    Pop.Offset(PopupOffset + AdditionalOffset, ItemLocation.Y - SizeOfPopupHalf.Height);
                else if (Taskbar.Edge == DockStyle.Right)
                    Pop.Offset(PopupOffset - SizeOfPopup.Width - AdditionalOffset, ItemLocation.Y - SizeOfPopupHalf.Height);
                // The clamp uses the screen containing the popup's centre, so on multiple monitors
                // it stays on the monitor where it was placed.
                Rectangle ScreenBounds = Win32.GetScreenBounds(Win32.ScreenFromPoint((Pop.Left + Pop.Right) / 2, (Pop.Top + Pop.Bottom) / 2));
                // A 5-pixel margin is kept from the screen edges. The checks form an else-if
                // chain, so at most one side is corrected per call; X = -30 on a screen starting
                // at 0 becomes 5.
                if (Pop.X < ScreenBounds.Left + 5) Pop.X = ScreenBounds.Left + 5;
                else if (Pop.Right > ScreenBounds.Right - 5)
                    Pop.X = ScreenBounds.Right - 5 - Pop.Width;
                else if (Pop.Y < ScreenBounds.Top + 5)
                    Pop.Y = ScreenBounds.Top + 5;
                else if (Pop.Bottom > ScreenBounds.Bottom - 5)
                    Pop.Y = ScreenBounds.Bottom - 5 - Pop.Height;
                return Pop;
            }
            /// <summary>
            /// Updates the arrows on all active popups to point where they should based on the locations.
            /// </summary>
            private void UpdatePopupArrows()
            {
                DockStyle InitialArrow = DockStyle.None;
                // The arrow starts on the side facing the taskbar, and only the first popup in the
                // list can receive it.
                InitialArrow = Taskbar.Edge;
                // The arrow target is the item's centre, moved onto the item's edge that faces the
                // popups.
                Point ArrowTarget = new Point((AbsoluteExactBounds.Left + AbsoluteExactBounds.Right) / 2, (AbsoluteExactBounds.Top + AbsoluteExactBounds.Bottom) / 2);
                if (Taskbar.Edge == DockStyle.Top) ArrowTarget.Y = AbsoluteExactBounds.Bottom;
                else if (Taskbar.Edge == DockStyle.Bottom) ArrowTarget.Y = AbsoluteExactBounds.Top;
                else if (Taskbar.Edge == DockStyle.Left) ArrowTarget.X = AbsoluteExactBounds.Right;
                else if (Taskbar.Edge == DockStyle.Right) ArrowTarget.X = AbsoluteExactBounds.Left;
                // Aero Peek
                AeroPeekVisibleSinceInitalized |= AeroPeek.Visible;
                // Once Aero Peek has been visible since init, the OR above keeps that flag set.
                // For a running item that is not being dragged, a peek or a taskbar hover removes
                // the arrow, unless the AeroPeekAbovePopupEnabled_ConsiderDWM setting is on.
                if (IsRunning && !Taskbar.Dragging && (AeroPeekVisibleSinceInitalized || Taskbar.Hovering)) { if (!Settings.AeroPeekAbovePopupEnabled_ConsiderDWM) InitialArrow = DockStyle.None; }
                foreach (IFlyout Flyout in AllActivePopups)
                {
                    // The arrow target and side are applied only to FlyoutBubbleWrapper instances;
                    // other flyout types have no arrow.
                    if (Flyout is FlyoutBubbleWrapper) ((FlyoutBubbleWrapper)Flyout).ArrowTarget = ArrowTarget;
                    if (Flyout is FlyoutBubbleWrapper) ((FlyoutBubbleWrapper)Flyout).ArrowLocation = InitialArrow;
                    // The arrow side is cleared after the first flyout, even if it was not a
                    // wrapper, so later stacked popups never show an arrow.
                    InitialArrow = DockStyle.None;
                }
                // With AeroPeekAbovePopupEnabled_ConsiderDWM on, the extra blur is disabled;
                // otherwise it follows the Aero Peek opacity.
                foreach (IFlyout Flyout in AllActivePopups)
                {
                    if (Flyout is FlyoutBubbleWrapper)
                        if (Settings.AeroPeekAbovePopupEnabled_ConsiderDWM) ((FlyoutBubbleWrapper)Flyout).DoubleBlurOpacity = 0; else ((FlyoutBubbleWrapper)Flyout).DoubleBlurOpacity = AeroPeek.Opacity;
                }
            }

            /// <summary>
            /// Causes the taskbar to open the associated application's jumplist.
            /// </summary>
            public bool TriggerJumplist()
            {
                const int WM_CONTEXTMENU = 0x007B;
                // Returns false without posting if the item is scrolled off screen, has zero width
                // or has negative height. 0x007B is the standard Win32 WM_CONTEXTMENU message.
                if (!(!IsScrolledOffScreen && Bounds.Width > 0 && Bounds.Height >= 0)) return false;
                IntPtr hwndRunningAppsList = Taskbar.hwndRunningAppsList;
                if (hwndRunningAppsList == IntPtr.Zero) return false;

                // The mouse-move target is the centre of ExactBounds, converted into the
                // running-apps list's client coordinates.
                Win32.Point itemLocationAbsolute = new Win32.Point(ExactBounds.Left + ExactBounds.Width / 2, ExactBounds.Top + ExactBounds.Height / 2);
                Win32.Point itemLocationClient = new Win32.Point(itemLocationAbsolute.x, itemLocationAbsolute.y);
                Win32.ScreenToClient(hwndRunningAppsList, ref itemLocationClient);
                // The context menu point is the centre of AbsoluteExactBounds and is not
                // converted, as WM_CONTEXTMENU takes screen coordinates.
                Win32.Point contextMenuLocation = new Win32.Point(AbsoluteExactBounds.Left + AbsoluteExactBounds.Width / 2, AbsoluteExactBounds.Top + AbsoluteExactBounds.Height / 2);
                // The move is posted first so the list sees the pointer over this item before the
                // context menu request arrives.
                Win32.PostMessage(hwndRunningAppsList, Win32.WM_MOUSEMOVE, NotificationMessages.Taskbar.MK_INJECTED, Win32.MakeWParam(itemLocationClient.x, itemLocationClient.y));
                Win32.PostMessage(hwndRunningAppsList, WM_CONTEXTMENU, NotificationMessages.Taskbar.MK_INJECTED, Win32.MakeWParam(contextMenuLocation.x, contextMenuLocation.y));
                // PostMessage is asynchronous and its result is ignored, so true only means the
                // item was visible and the list window handle was found.
                return true;
            }
            /// <summary>
            /// Causes the taskbar to show an Aero Peek for this item.
            /// </summary>
            public bool TriggerAeroPeek()
            { return TriggerAeroPeek(true); }
            /// <summary>
            /// Causes the taskbar to show an Aero Peek for this item.
            /// </summary>
            public bool TriggerAeroPeek(bool SkipIfAlreadyShowing)
            {
                // Same visibility and window-handle checks as TriggerJumplist; false means nothing
                // was posted.
                if (!(!IsScrolledOffScreen && Bounds.Width > 0 && Bounds.Height >= 0)) return false;
                IntPtr hwndRunningAppsList = Taskbar.hwndRunningAppsList;
                if (hwndRunningAppsList == IntPtr.Zero) return false;
                Win32.Point ItemLocationAbsolute = new Win32.Point(ExactBounds.Left + ExactBounds.Width / 2, ExactBounds.Top + ExactBounds.Height / 2);

                Win32.Point ItemLocationClient = new Win32.Point(ItemLocationAbsolute.x, ItemLocationAbsolute.y);
                Win32.ScreenToClient(hwndRunningAppsList, ref ItemLocationClient);
                // A move, a hover and a leave are posted in that order at the item's centre in
                // client coordinates, imitating a pointer resting over the item.
                Win32.PostMessage(hwndRunningAppsList, Win32.WM_MOUSEMOVE, NotificationMessages.Taskbar.MK_INJECTED, Win32.MakeWParam(ItemLocationClient.x, ItemLocationClient.y));
                Win32.PostMessage(hwndRunningAppsList, Win32.WM_MOUSEHOVER, NotificationMessages.Taskbar.MK_INJECTED, Win32.MakeWParam(ItemLocationClient.x, ItemLocationClient.y));
                Win32.PostMessage(hwndRunningAppsList, Win32.WM_MOUSELEAVE, NotificationMessages.Taskbar.MK_INJECTED, IntPtr.Zero);
                return true;
            }
            #region Settings
            /// <summary>
            /// How opaque the controls for <see cref="SettingsFlyout"/> are.
            /// </summary>
            public double SettingsPanelOpacity { get { return _SettingsPanelOpacity; } }
            /// <summary>
            /// What happens when this item is changed.
            /// </summary>
            public event ItemChangedHandler SettingsPanelInitalize
            {
                // Subscription is lock-free: read the current delegate, combine it with the new
                // handler, and store the result only if the field has not changed in the meantime,
                // retrying otherwise, so concurrent subscribers cannot overwrite each other.
                // Remove works the same way with Delegate.Remove, as do the other three events
                // below.
                add { var handler = _SettingsPanelInitalize; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelInitalize, newHandler, comparand); } while (handler != comparand); }
                remove { var handler = _SettingsPanelInitalize; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelInitalize, newHandler, comparand); } while (handler != comparand); }
            }
            /// <summary>
            /// What happens when this item is changed.
            /// </summary>
            public event ItemChangedHandler SettingsPanelUninitalize
            {
                add { var handler = _SettingsPanelUninitalize; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelUninitalize, newHandler, comparand); } while (handler != comparand); }
                remove { var handler = _SettingsPanelUninitalize; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelUninitalize, newHandler, comparand); } while (handler != comparand); }
            }
            /// <summary>
            /// What happens when this item is changed.
            /// </summary>
            public event ItemChangedHandler SettingsPanelOpacityChanged
            {
                add { var handler = _SettingsPanelOpacityChanged; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelOpacityChanged, newHandler, comparand); } while (handler != comparand); }
                remove { var handler = _SettingsPanelOpacityChanged; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelOpacityChanged, newHandler, comparand); } while (handler != comparand); }
            }
            /// <summary>
            /// What happens when this item is changed.
            /// </summary>
            public event ItemChangedHandler SettingsPanelLocationChanged
            {
                add { var handler = _SettingsPanelLocationChanged; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Combine(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelLocationChanged, newHandler, comparand); } while (handler != comparand); }
                remove { var handler = _SettingsPanelLocationChanged; ItemChangedHandler comparand; do { comparand = handler; var newHandler = (ItemChangedHandler)Delegate.Remove(comparand, value); handler = Interlocked.CompareExchange(ref _SettingsPanelLocationChanged, newHandler, comparand); } while (handler != comparand); }
            }
            /// <summary>
            /// Updates the display and behavior for the settings panel.
            /// </summary>
            private void UpdateSettingsPanel()
            {
                // Targets default to zero opacity and an empty rectangle, so any item not named as
                // the settings item hides its panel.
                double SettingsPanelOpacityNew = 0;
                Rectangle SettingsPanelParentBoundsNew = new Rectangle();
                if (PopupsAndSettings.SettingsItemTitle == Title)
                {
                    SettingsPanelOpacityNew = PopupsAndSettings.SettingsItemOpacity;
                    SettingsPanelParentBoundsNew = PopupsAndSettings.SettingsItemParentBounds;
                }
                double SettingsPanelOpacityOld = _SettingsPanelOpacity;
                // Changes are detected against the stored values before they are overwritten, so
                // the event order below can use the old opacity.
                bool OpacityChanged = SettingsPanelOpacityNew != _SettingsPanelOpacity;
                bool ParentLocationChanged = SettingsPanelParentBoundsNew != _SettingsPanelParentBounds;
                if (OpacityChanged) _SettingsPanelOpacity = SettingsPanelOpacityNew;
                // The parent bounds are only stored while the panel is visible, so a fading-out
                // panel keeps its last position.
                if (_SettingsPanelOpacity != 0 && ParentLocationChanged) _SettingsPanelParentBounds = SettingsPanelParentBoundsNew;
                // The init event fires only when opacity goes from exactly 0 to non-zero, and
                // before the location and opacity updates.
                if (OpacityChanged && _SettingsPanelOpacity != 0 && SettingsPanelOpacityOld == 0) if (_SettingsPanelInitalize != null) _SettingsPanelInitalize(this);
                // On a parent move the event fires first, then SettingsFlyout is resized to the
                // parent's width while keeping its current height.
                if (_SettingsPanelOpacity != 0 && ParentLocationChanged)
                {
                    if (_SettingsPanelLocationChanged != null) _SettingsPanelLocationChanged(this);
                    if (SettingsFlyout != null) SettingsFlyout.Bounds = GetSettingsPanelBounds(SettingsFlyout.Bounds.Height);
                }
                if (OpacityChanged)
                {
                    // Handlers run before the new opacity is applied to SettingsFlyout, mirroring
                    // the popup path.
                    if (_SettingsPanelOpacityChanged != null) _SettingsPanelOpacityChanged(this);
                    if (SettingsFlyout != null) SettingsFlyout.Opacity = SettingsPanelOpacity;
                }
                // The uninit event fires last, after the panel's opacity has already been set to
                // zero.
                if (OpacityChanged && _SettingsPanelOpacity == 0 && SettingsPanelOpacityOld != 0)
                    if (_SettingsPanelUninitalize != null) _SettingsPanelUninitalize(this);
            }
            /// <summary>
            /// Gets the desired bounds of <see cref="SettingsFlyout"/>, given the height of the settings panel.
            /// </summary>
            /// <param name="HeightOfSettingsPanel">The height of the settings panel.</param>
            public Rectangle GetSettingsPanelBounds(int HeightOfSettingsPanel)
            {
                // The panel's width always matches the stored parent bounds; only its height comes
                // from the caller.
                return GetSettingsPanelBounds(new Size(_SettingsPanelParentBounds.Width, HeightOfSettingsPanel));
            }
            /// <summary>
            /// System hook in to figure out the window position of the settings panel. This is not exact, YET.
            /// </summary>
            public Rectangle GetSettingsPanelBounds(Size SizeOfSettingsPanel)
            {
                // The panel is centred on the parent's centre along the taskbar, like the popups
                // but measured from _SettingsPanelParentBounds.
                Rectangle Pop = new Rectangle(0, 0, SizeOfSettingsPanel.Width, SizeOfSettingsPanel.Height);
                Size SizeOfPopupHalf = new Size(SizeOfSettingsPanel.Width / 2, SizeOfSettingsPanel.Height / 2);
                Point ItemLocation = new Point((_SettingsPanelParentBounds.Left + _SettingsPanelParentBounds.Right) / 2, (_SettingsPanelParentBounds.Top + _SettingsPanelParentBounds.Bottom) / 2);
                // On Top and Bottom the panel sits 5 pixels past the parent's outer edge; on Left
                // and Right it is aligned to the parent's left or right side with no gap.
                int Distance = 5;
                if (Taskbar.Edge == DockStyle.Top)
                    Pop.Offset(ItemLocation.X - SizeOfPopupHalf.Width, _SettingsPanelParentBounds.Bottom + Distance);
                else if (Taskbar.Edge == DockStyle.Bottom)
                    Pop.Offset(ItemLocation.X - SizeOfPopupHalf.Width, _SettingsPanelParentBounds.Top - SizeOfSettingsPanel.Height - Distance);
                else if (Taskbar.Edge == DockStyle.Left)
                    Pop.Offset(_SettingsPanelParentBounds.Left, ItemLocation.Y - SizeOfPopupHalf.Height);
                else if (Taskbar.Edge == DockStyle.Right)
                    Pop.Offset(_SettingsPanelParentBounds.Right - SizeOfSettingsPanel.Width, ItemLocation.Y - SizeOfPopupHalf.Height);
                // Clamping uses the screen under the panel's centre with no margin, and, as with
                // popups, corrects at most one side per call.
                Rectangle ScreenBounds = Win32.GetScreenBounds(Win32.ScreenFromPoint((Pop.Left + Pop.Right) / 2, (Pop.Top + Pop.Bottom) / 2));
                if (Pop.X < ScreenBounds.Left)
                    Pop.X = ScreenBounds.Left;
                else if (Pop.Right > ScreenBounds.Right)
                    Pop.X = ScreenBounds.Right - Pop.Width;
                else if (Pop.Y < ScreenBounds.Top)
                    Pop.Y = ScreenBounds.Top;
                else if (Pop.Bottom > ScreenBounds.Bottom)
                    Pop.Y = ScreenBounds.Bottom - Pop.Height;
                return Pop;
            }
            #endregion
            /// <summary>
            /// Activates all windows. Returns whether the application has any windows.
            /// </summary>
            public bool ActivateAllWindows(string LinkName)
            { return PerformActionOnAllWindows(LinkName, WindowAction.Activate); }
            /// <summary>
            /// Closes all windows. Returns whether the application has any windows.
            /// </summary>
            public bool CloseAllWindows(string LinkName)
            { return PerformActionOnAllWindows(LinkName, WindowAction.Close); }
            /// <summary>
            /// Minimizes all windows if applicable (The application has windows, and one of them is focused or otherwise deemed highest priority). Returns whether the application has any windows.
            /// </summary>
            public bool MinimizeAllWindowsIfActive(string LinkName)
            { return PerformActionOnAllWindows(LinkName, WindowAction.MinimizeIfActive); }
            /// <summary>
            /// Minimizes all windows. Returns whether the application has any windows.
            /// </summary>
            public bool MinimizeAllWindows(string LinkName)
            { return PerformActionOnAllWindows(LinkName, WindowAction.Minimize); }
            /// <summary>
            /// Retrieves the window handles (actually, <see cref="IntPtr"/>) of all windows associated with the application.
            /// </summary>
            public List<IntPtr> RetrieveAssociatedWindowHandles(string LinkName)
            {
                List<IntPtr> Windows = new List<IntPtr>();
                // The out parameter supplies the returned list; DoNothing makes the call only
                // collect handles without acting on the windows.
                PerformActionOnAllWindows(LinkName, WindowAction.DoNothing, out Windows);
                return Windows;
            }
            /// <summary>
            /// Performs an action on all windows associated with the application, or retrieves the list of all windows if <see cref="WindowAction.DoNothing"/> is passed in as the action. Returns whether there are any windows for the application.
            /// </summary>
            /// <returns>False if there are no windows that go to this application, true otherwise.</returns>
            private bool PerformActionOnAllWindows(string LinkName, WindowAction Action)
            { List<IntPtr> Windows = new List<IntPtr>(); return PerformActionOnAllWindows(LinkName, Action, out Windows); }
        }
    }
}
