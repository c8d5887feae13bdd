using System.Collections.Generic;
using System.Drawing;

namespace TaskbarDock.API
{
    public delegate void FlyoutEventHandler(IFlyout Sender);
    public delegate void FlyoutSizeChangeRequestHandler(IFlyout Sender, Size NewSize);

    /// <summary>
    /// A popup ("flyout") shown for a taskbar item.
    /// </summary>
    public interface IFlyout
    {
        bool IsActive { get; }
        Rectangle Bounds { get; set; }
        Rectangle ExtendedDragBounds { get; set; }
        Size RequestedSize { get; }
        double Opacity { get; set; }
        bool Visible { get; set; }
        event FlyoutSizeChangeRequestHandler SizeChangeRequest;
        event FlyoutEventHandler IsActiveUpdated;
        void Activate();
        void BringToForeground();
        void Close();
    }

    /// <summary>
    /// A flyout that takes the item's new links instead of being made anew.
    /// </summary>
    public interface IFlyoutUpdatable
    {
        void UpdateShortcuts(string Title, ITaskbarLink PinnedLink, List<ITaskbarLink> BinnedLinks);
    }

    /// <summary>
    /// A flyout told when the item's popups open and close.
    /// </summary>
    public interface IFlyoutInitalizable
    {
        void PopupInitalize();
        void PopupUninitalize();
    }

    /// <summary>
    /// A flyout that wraps another one.
    /// </summary>
    public interface IFlyoutWrapper
    {
        IFlyout RootFlyout { get; }
    }
}
