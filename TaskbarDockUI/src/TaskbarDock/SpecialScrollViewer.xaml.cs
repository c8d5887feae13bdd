/*
 * Wraps a public ScrollViewer named ScrollArea so code can drop any element inside it to be
 * scrolled.
 */
using System.Windows;
using System.Windows.Controls;

namespace TaskbarDock
{
    /// <summary>
    /// Interaction logic for SpecialScrollViewer.xaml
    /// </summary>
    public partial class SpecialScrollViewer : UserControl
    {
        public SpecialScrollViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces whatever the scroll area held before.
        /// </summary>
        public void SetContent(UIElement Content)
        {
            ScrollArea.Content = Content;
        }
    }
}
