using System.Windows.Forms;

namespace TaskbarDock
{
    public static class TaskbarIntegration
    {
        /// <summary>
        /// Values of Taskbar.Pressed, the mouse buttons held down on the taskbar.
        /// </summary>
        public static class PressedStatus
        {
            public const MouseButtons None = MouseButtons.None;
        }
    }
}
