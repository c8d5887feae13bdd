using RenvaVex.Common;

namespace TaskbarDock.ShellIntegration
{
    /// <summary>
    /// Requests this program sends to the shell side through Listener.SendCommunication and
    /// PostCommunication; registered by name, so both sides get the same ids.
    /// </summary>
    public static class RequestMessages
    {
        public static class Taskbar
        {
            public static readonly int SetBlockPainting = Win32.RegisterWindowMessage("TaskbarDock::SetBlockPainting");
        }

        public static class TaskbarList
        {
            public static readonly int TaskbarListForceSendExactPositions = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListForceSendExactPositions");
            public static readonly int TaskbarListForceUpdateContents = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListForceUpdateContents");
        }

        public static class TaskbarListIcons
        {
            public static readonly int GetIconColor = Win32.RegisterWindowMessage("TaskbarDock::GetIconColor");
            public static readonly int TaskbarListIconChanged = Win32.RegisterWindowMessage("TaskbarDock::TaskbarListIconChanged");
        }

        public static class JumpList
        {
            public static readonly int JumpListDisable = Win32.RegisterWindowMessage("TaskbarDock::JumpListDisable");
        }

        public static class Nubs
        {
            public static readonly int NubSetMode = Win32.RegisterWindowMessage("TaskbarDock::NubSetMode");
            public static readonly int NubSetEnabled = Win32.RegisterWindowMessage("TaskbarDock::NubSetEnabled");
            public static readonly int NubSetOpacity = Win32.RegisterWindowMessage("TaskbarDock::NubSetOpacity");
        }
    }
}
