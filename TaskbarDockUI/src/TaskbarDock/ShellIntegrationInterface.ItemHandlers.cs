using TaskbarDock;

using TaskbarDock.API;
using TaskbarDock.ShellIntegration;

namespace TaskbarDock
{
    /// <summary>
    /// A static class to help interface with the multiple instances of TaskbarDock. If TaskbarDock is running, you can use this class to interface with the program's core.
    /// </summary>
    public static partial class ShellIntegrationInterface
    {
        /// <summary>
        /// Item row/column change event handler
        /// </summary>
        public delegate void ItemChangedHandler(TaskbarItem Item);
        
        /// <summary>
        /// Item setting change event handler
        /// </summary>
        public delegate void ItemSettingChangedHandler(TaskbarItem Item, string Property, object Value);
    }
}
