using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TaskbarDock.API;

namespace ExampleExtension
{
    /// <summary>
    /// A flyout for the taskbar button titled "XMessage".
    /// </summary>
    public class ExampleExtension : ITaskbarExtension
    {
        public const string Title = "XMessage";

        public ExtensionType Type
        {
            get { return ExtensionType.Flyout; }
        }

        public ExtensionApplicability JudgeApplicability(string Title, ITaskbarLink PinnedLink, List<ITaskbarLink> BinnedLinks)
        {
            return Title == ExampleExtension.Title ? ExtensionApplicability.Definitely : ExtensionApplicability.TotallyNo;
        }

        public IFlyout Instantiate(string Title, ITaskbarLink PinnedLink, List<ITaskbarLink> BinnedLinks)
        {
            return new ExampleFlyout(Title);
        }

        public void Shutdown()
        {
        }
    }

    /// <summary>
    /// A small form that shows the button's title.
    /// </summary>
    public class ExampleFlyout : Form, IFlyout
    {
        public ExampleFlyout(string Title)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Controls.Add(new Label { Text = "Flyout of " + Title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        public bool IsActive
        {
            get { return true; }
        }

        public Rectangle ExtendedDragBounds { get; set; }

        public Size RequestedSize
        {
            get { return new Size(200, 100); }
        }

        public event FlyoutSizeChangeRequestHandler SizeChangeRequest;

        public event FlyoutEventHandler IsActiveUpdated;

        public void BringToForeground()
        {
            BringToFront();
        }
    }
}
