using System.Windows.Forms;

namespace TaskbarDock
{
    public static partial class ShellIntegrationInterface
    {
        public partial class TaskbarItem
        {
            // Backing fields of the events whose add/remove accessors are written out in the other parts.
            private ItemChangedHandler ax, ay, az, ba, bb, bc, bd, be, bf, bg, bh, bi, bj, bl, bm, bn, bo, bp;
            private ItemSettingChangedHandler bk;
            private Taskbar.HotkeyChordLaunchedEventEventHandler bq;
            private Taskbar.StatNotifyEventHandler br;
            private MethodInvoker bs;
            private static MethodInvoker aw;
            private ItemChangedHandler am, an, ao, ap, ar, at, au, av;

            public event ItemChangedHandler IconChanged;
            public event ItemChangedHandler UnpinnedItemLinkChanged;
            public event ItemSettingChangedHandler HotkeysChanged;
        }
    }
}
