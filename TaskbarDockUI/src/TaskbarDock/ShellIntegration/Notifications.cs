/*
 * Turns window messages and copy-data messages from the listener's local host into static events
 * that other code subscribes to. The static constructor attaches handlers once. ProcessMessage
 * maps each message number either to a parameterless event or to one that passes wParam and lParam
 * through. Icon-drawn copy-data payloads are queued under a lock, and a message is posted back to
 * the listener window. When ProcessMessage later receives that message, it drains the queue and
 * raises TaskbarListIconDrawn once per icon name with that name's latest data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RenvaVex.Common;

namespace TaskbarDock.ShellIntegration
{
    internal static class Notifications
    {
        /// <summary>
        /// Handler type for events that receive the raw wParam and lParam of the triggering message
        /// unchanged.
        /// </summary>
        public delegate void WindowMessageNotification(IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Handler type for an icon-drawn report: the icon name, where the icon was drawn, and the
        /// bounds of its whole list item.
        /// </summary>
        public delegate void TaskbarListIconDrawnHandler(string IconName, Point IconDrawPosition, Rectangle FullItemBounds);

        /// <summary>
        /// Runs once, before the class is first used, so subscribers get working events without an
        /// explicit setup call.
        /// </summary>
        static Notifications()
        {
            HookUpToListener();
            Data.HookUpToNotifications();
        }
        public static void HookUpToListener()
        {
            // Repeated calls attach nothing twice. If LocalHost is null, HookedUp stays false, so
            // a later call can still attach.
            if (HookedUp || Listener.LocalHost == null) return;

            HookedUp = true;

            Listener.LocalHost.UserMessageRecieved += ProcessMessage;
            Listener.LocalHost.CopyDataMessageRecieved += ProcessCopydata;
            Listener.ConnectionEstablished += Listener_ConnectionEstablished;
        }
        /// <summary>
        /// Becomes true once handlers are attached to the listener. It is only ever set here, never
        /// reset.
        /// </summary>
        private static bool HookedUp = false;

        #region Events

        /// <summary>
        /// Raised by ProcessMessage when a matching message number arrives.
        /// </summary>
        public static event MethodInvoker SettingsChanged;
        public static event MethodInvoker AeroPeekMouseoverChanged;
        public static event MethodInvoker AeroPeekOpacityChanged;

        public static event MethodInvoker TaskbarBoundsChanged;
        public static event MethodInvoker TaskbarDraggingChanged;
        public static event MethodInvoker TaskbarMouseoverChanged;
        public static event MethodInvoker TaskbarPressedChanged;
        public static event MethodInvoker TaskbarListBoundsChanged;
        public static event MethodInvoker TaskbarListContentsChanged;
        public static event MethodInvoker TaskbarListMouseoverItemChanged;
        public static event MethodInvoker TaskbarListIconsSizeChanged;
        public static event MethodInvoker TaskbarListIconsCacheReset;
        public static event MethodInvoker TaskbarListPopupItemChanged;
        public static event MethodInvoker TaskbarListPopupItemInfoChanged;
        public static event MethodInvoker TaskbarListSettingsItemChanged;
        public static event MethodInvoker TaskbarListSettingsItemInfoChanged;
        public static event MethodInvoker BinnedLinkOrderChanged;
        public static event MethodInvoker TaskbarMouseMessageBlockingEnabled;
        public static event MethodInvoker TaskbarListSaveToRegistry;

        /// <summary>
        /// These pass the message's wParam and lParam straight to subscribers.
        /// </summary>
        public static event WindowMessageNotification JumpListOverrideAction;
        public static event WindowMessageNotification HotkeyChordLaunched;
        public static event WindowMessageNotification HotkeyShowBin;
        public static event WindowMessageNotification NotifyStatAction;
        public static event WindowMessageNotification OverlayIconChanged;

        /// <summary>
        /// Raised while the icon-drawn queue is drained, once per distinct non-blank icon name.
        /// </summary>
        public static event TaskbarListIconDrawnHandler TaskbarListIconDrawn;

        #endregion

        #region Processing

        /// <summary>
        /// The else-if chain picks at most one event per message, taking the first match. Three
        /// different contents messages all map to TaskbarListContentsChanged. The chosen delegate
        /// is copied to a local before it is called, so the null check and the call see the same
        /// value.
        /// </summary>
        private static void ProcessMessage(Int32 Msg, IntPtr wParam, IntPtr lParam)
        {
            MethodInvoker Event = null;
            WindowMessageNotification WParamLParamEvent = null;

            if (Msg == Settings.BinsSettingsChangedMessage) Event = SettingsChanged;
            else if (Msg == NotificationMessages.AeroPeek.AeroPeekMouseoverChanged) Event = AeroPeekMouseoverChanged;
            else if (Msg == NotificationMessages.AeroPeek.AeroPeekOpacityChanged) Event = AeroPeekOpacityChanged;
            else if (Msg == NotificationMessages.Taskbar.TaskbarBoundsChanged) Event = TaskbarBoundsChanged;
            else if (Msg == NotificationMessages.Taskbar.TaskbarDraggingChanged) Event = TaskbarDraggingChanged;
            else if (Msg == NotificationMessages.Taskbar.TaskbarListBoundsChanged) Event = TaskbarListBoundsChanged;
            else if (Msg == NotificationMessages.Taskbar.TaskbarMouseoverChanged) Event = TaskbarMouseoverChanged;
            else if (Msg == NotificationMessages.Taskbar.TaskbarPressedChanged) Event = TaskbarPressedChanged;
            else if (Msg == NotificationMessages.TaskbarList.TaskbarListContentsChanged) Event = TaskbarListContentsChanged;
            else if (Msg == NotificationMessages.TaskbarList.TaskbarListImportantContentsChanged) Event = TaskbarListContentsChanged;
            else if (Msg == NotificationMessages.TaskbarList.TaskbarListImportantContentsRunningChanged) Event = TaskbarListContentsChanged;
            else if (Msg == NotificationMessages.TaskbarList.TaskbarListMouseoverItemChanged) Event = TaskbarListMouseoverItemChanged;
            else if (Msg == NotificationMessages.TaskbarListIcons.TaskbarListIconsSizeChanged) Event = TaskbarListIconsSizeChanged;
            else if (Msg == NotificationMessages.TaskbarListIcons.TaskbarListIconsCacheReset) Event = TaskbarListIconsCacheReset;
            else if (Msg == NotificationMessages.PopupsAndSettings.TaskbarListPopupItemChanged) Event = TaskbarListPopupItemChanged;
            else if (Msg == NotificationMessages.PopupsAndSettings.TaskbarListPopupItemInfoChanged) Event = TaskbarListPopupItemInfoChanged;
            else if (Msg == NotificationMessages.PopupsAndSettings.TaskbarListSettingsItemChanged) Event = TaskbarListSettingsItemChanged;
            else if (Msg == NotificationMessages.PopupsAndSettings.TaskbarListSettingsItemInfoChanged) Event = TaskbarListSettingsItemInfoChanged;
            else if (Msg == NotificationMessages.PopupsAndSettings.BinnedLinkOrderChanged) Event = BinnedLinkOrderChanged;
            else if (Msg == NotificationMessages.Taskbar.TaskbarMouseMessageBlockingEnabled) Event = TaskbarMouseMessageBlockingEnabled;
            else if (Msg == NotificationMessages.TaskbarList.TaskbarListSaveToRegistry) Event = TaskbarListSaveToRegistry;
            else if (Msg == NotificationMessages.JumpList.JumpListOverrideAction) WParamLParamEvent = JumpListOverrideAction;
            else if (Msg == NotificationMessages.Taskbar.HotkeyChordLaunched) WParamLParamEvent = HotkeyChordLaunched;
            else if (Msg == NotificationMessages.Taskbar.HotkeyShowBin) WParamLParamEvent = HotkeyShowBin;
            else if (Msg == NotificationMessages.Taskbar.NotifyStatAction) WParamLParamEvent = NotifyStatAction;
            else if (Msg == NotificationMessages.Taskbar.OverlayIconChanged) WParamLParamEvent = OverlayIconChanged;

            // A message that matches nothing leaves both locals null, so no event is raised.
            if (Event != null) Event();
            if (WParamLParamEvent != null) WParamLParamEvent(wParam, lParam);

            // Checked after and apart from the chain. ProcessCopydata posts this message to
            // trigger a drain.
            if (Msg == NotificationMessages.TaskbarListIcons.TaskbarIconDrawn_ProcessQueue)
                ProcessTaskbarIconDrawnMessageQueue();
        }

        /// <summary>
        /// Raises the bounds and contents events after a connection is made, so subscribers re-read
        /// the state. Each event is raised only if it has subscribers.
        /// </summary>
        static void Listener_ConnectionEstablished()
        {
            if (TaskbarBoundsChanged != null) TaskbarBoundsChanged();
            if (TaskbarListBoundsChanged != null) TaskbarListBoundsChanged();
            if (TaskbarListContentsChanged != null) TaskbarListContentsChanged();
        }

        /// <summary>
        /// Only the TaskbarIconDrawn ID is handled. Copy-data with any other ID is ignored.
        /// </summary>
        private static void ProcessCopydata(IntPtr ID, string Message)
        {
            if (ID == (IntPtr)NotificationMessages.TaskbarListIcons.TaskbarIconDrawn)
            {
                // The same lock guards the queue here and in the drain, because the two sides
                // touch it independently.
                lock (TaskbarIconDrawnMessageProcessingQueue)
                {
                    TaskbarIconDrawnMessageProcessingQueue.Add(Message);
                }

                // The payload is not handled here. The posted message arrives later through
                // ProcessMessage, so payloads that build up before then are drained together. A
                // later post may find the queue already empty and raise nothing.
                Win32.PostMessage(Listener.LocalHost.Handle, NotificationMessages.TaskbarListIcons.TaskbarIconDrawn_ProcessQueue, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// FIFO of raw serialized payloads. The list also serves as the lock object.
        /// </summary>
        private static List<String> TaskbarIconDrawnMessageProcessingQueue = new List<string>();
        /// <summary>
        /// Takes payloads one at a time, deserializes them, and keeps the last data seen for each
        /// icon name in first-seen order. Example: queue A1, B1, A2 raises A with A2's data, then B
        /// with B1's.
        /// </summary>
        private static void ProcessTaskbarIconDrawnMessageQueue()
        {
            Dictionary<string, Interop.TaskbarIconDrawnData> MatchedIconStats = new Dictionary<string, Interop.TaskbarIconDrawnData>();

            List<string> ProcessedOrder = new List<string>();

            while (true)
            {
                string Message = "";

                // The lock is held only while taking one item, so new payloads can be queued while
                // an earlier one is deserialized.
                lock (TaskbarIconDrawnMessageProcessingQueue)
                {
                    if (TaskbarIconDrawnMessageProcessingQueue.Count == 0)
                        break;

                    Message = TaskbarIconDrawnMessageProcessingQueue[0];
                    TaskbarIconDrawnMessageProcessingQueue.RemoveAt(0);
                }

                // If deserialization throws, the exception is swallowed and DrawnData keeps this
                // freshly constructed value.
                Interop.TaskbarIconDrawnData DrawnData = new Interop.TaskbarIconDrawnData();
                try
                {
                    DrawnData = (Interop.TaskbarIconDrawnData)ObjectSerializer.DeserializeFromString(typeof(Interop.TaskbarIconDrawnData), Message);
                }
                catch (Exception e) { }

                // Names that are empty or only whitespace are dropped and raise no event.
                if (DrawnData.IconName.Trim() == "") continue;

                if (!ProcessedOrder.Contains(DrawnData.IconName))
                    ProcessedOrder.Add(DrawnData.IconName);

                // Overwrites any earlier entry, so the last payload for a name wins.
                MatchedIconStats[DrawnData.IconName] = DrawnData;
            }

            // Raises events in the order each name first appeared, not the order of its latest
            // payload.
            foreach (String Item in ProcessedOrder)
            {
                // Every name in ProcessedOrder has an entry, because both collections are updated
                // together in the loop above.
                Interop.TaskbarIconDrawnData Info = MatchedIconStats[Item];

                if (TaskbarListIconDrawn != null) TaskbarListIconDrawn(Info.IconName, Info.IconDrawPosition, Info.ItemFullBounds);
            }
        }
        /// <summary>
        /// Handles a single payload directly, without the queue or the per-name merging. Any
        /// exception from deserializing or raising the event is swallowed.
        /// </summary>
        private static void ProcessTaskbarIconDrawnMessage(String Message)
        {
            try
            {
                Interop.TaskbarIconDrawnData Info = (Interop.TaskbarIconDrawnData)ObjectSerializer.DeserializeFromString(typeof(Interop.TaskbarIconDrawnData), Message);

                // Blank names raise nothing, the same rule the queue drain applies.
                if (Info.IconName.Trim() == "") return;

                if (TaskbarListIconDrawn != null) TaskbarListIconDrawn(Info.IconName, Info.IconDrawPosition, Info.ItemFullBounds);
            }
            catch (Exception e) { }
        }
        #endregion
    }
}
