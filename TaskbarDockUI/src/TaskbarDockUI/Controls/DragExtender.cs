using System.Windows;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// A bare WPF window; Program keeps one off screen while it waits for the taskbar.
    /// </summary>
    public class DragExtender : Window
    {
    }
}
