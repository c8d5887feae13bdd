using System;
using TaskbarDock.API;
using TaskbarDock.ShellIntegration;
using RenvaVex.Common;

namespace TaskbarDock
{
    /// <summary>
    /// Taskbar Dock shortcut object.
    /// </summary>
    public class TaskbarLink : ITaskbarLink
    {
        private string _LinkPath = "";
        private string _LinkTarget = "";
        private string _LinkArguments = "";
        private string _LinkAppModelID = "";

        /// <summary>
        /// Creates a new Taksbar Dock link object. Use the other constructor if you're adding a new shortcut.
        /// </summary>
        public TaskbarLink()
        {

        }

        /// <summary>
        /// Creates a new TaskbarDock link.
        /// </summary>
        /// <param name="LinkPath">Shortcut/link path.</param>
        /// <param name="LinkTarget">Shortcut/link target</param>
        /// <param name="LinkArguments">Shortcut/link arguments</param>
        /// <param name="LinkAppModelID">Shortcut/link application ID. Used for App Model and group settings stuff mostly.</param>
        public TaskbarLink(string LinkPath, string LinkTarget, string LinkArguments, string LinkAppModelID)
        {
            _LinkPath = LinkPath;
            _LinkTarget = LinkTarget;
            _LinkArguments = LinkArguments ?? "";
            _LinkAppModelID = LinkAppModelID;
        }

        /// <summary>
        /// Shortcut/link path
        /// </summary>
        public string LinkPath { get { return _LinkPath; } set { _LinkPath = value; } }

        /// <summary>
        /// Shortcut/link target
        /// </summary>
        public string LinkTarget { get { return _LinkTarget; } set { _LinkTarget = value; } }

        /// <summary>
        /// Shortcut/link arguments
        /// </summary>
        public string LinkArguments { get { return _LinkArguments; } set { _LinkArguments = value; } }

        /// <summary>
        /// Shortcut/link application ID. Used for App Model and group settings.
        /// </summary>
        public string LinkAppModelID { get { return _LinkAppModelID; } set { _LinkAppModelID = value; } }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is TaskbarLink)) return false;
            if (((TaskbarLink)obj)._LinkPath?.ToLower() != _LinkPath?.ToLower()) return false;
            if (((TaskbarLink)obj)._LinkTarget?.ToLower() != _LinkTarget?.ToLower()) return false;
            if (((TaskbarLink)obj)._LinkArguments?.ToLower() != _LinkArguments?.ToLower()) return false;
            if (((TaskbarLink)obj)._LinkAppModelID?.ToLower() != _LinkAppModelID?.ToLower()) return false;
            return true;
        }
    }
}
