using System.Windows.Forms;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        public partial class TaskbarItem
        {
            // Backing fields of the events whose add/remove accessors are written out in the other parts.
            private ItemChangedHandler _Created, _BoundsChanged, _ExactBoundsChanged, _IsPressedChanged, _IsMouseoverChanged, _IsDraggingChanged, _IsDraggingHoveredChanged, _IsRunningChanged, _IsPinnedChanged, _IsScrolledOffScreenChanged, _ChildWindowsChanged, _OpenLinksChanged, _OpenWindowHandlesChanged, _BinnedLinksChanged, _IconNeedsUpdating, _BadgeNeedsUpdating, _OverlayIconChanged, _Removed;
            private ItemSettingChangedHandler _SettingChanged;
            private Taskbar.HotkeyChordLaunchedEventEventHandler _HotkeyChordLaunched;
            private Taskbar.StatNotifyEventHandler _StatNotifyEvent;
            private MethodInvoker _Disposed;
            private static MethodInvoker _OpenLinkLiveOrderingChanged;
            private ItemChangedHandler _PopupInitalize, _PopupUninitalize, _PopupOpacityChanged, _PopupLocationChanged, _SettingsPanelInitalize, _SettingsPanelUninitalize, _SettingsPanelOpacityChanged, _SettingsPanelLocationChanged;

            public event ItemChangedHandler IconChanged;
            public event ItemChangedHandler UnpinnedItemLinkChanged;
            public event ItemSettingChangedHandler HotkeysChanged;
        }
    }
}
