using System.Collections.Generic;
using System.Windows.Forms;

namespace TaskbarDock.API
{
    /// <summary>
    /// The taskbar's state as extensions see it.
    /// </summary>
    public static class TaskbarData
    {
        public static DockStyle Edge { get; set; }
    }

    public static class FlyoutServices
    {
        public static class Wrappers
        {
            /// <summary>
            /// The flyout wrappers now open; each adds itself when made and removes itself when closed.
            /// </summary>
            internal static readonly List<IFlyout> Open = new List<IFlyout>();

            public static bool OwnerChangingDisabled { get; private set; }

            /// <summary>
            /// Hides every flyout; the items keep them and show them again, placed anew, when next hovered.
            /// </summary>
            public static void CloseAllFlyouts()
            {
                foreach (IFlyout Flyout in Open.ToArray()) Flyout.Visible = false;
            }

            public static void DismissAeroPeek()
            {
                ShellIntegrationInterface.AeroPeek.DisableCustomAeroPeek();
            }
        }
    }
}
