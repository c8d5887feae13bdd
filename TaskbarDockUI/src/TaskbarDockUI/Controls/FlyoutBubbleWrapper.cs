using System.Drawing;
using System.Windows.Forms;
using TaskbarDock.API;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// Shows a plug-in flyout inside a GlassPopup bubble. Bounds are the bubble's outer bounds; the
    /// flyout fills the bubble's content area.
    /// </summary>
    public class FlyoutBubbleWrapper : IFlyout, IFlyoutWrapper, IFlyoutInitalizable
    {
        private GlassPopup Popup;

        public FlyoutBubbleWrapper(IFlyout Flyout, bool IsSecondary, bool IsResizable)
        {
            this.Flyout = Flyout;

            if (Flyout is Form)
                Popup = new GlassPopup(((Form)Flyout).Handle);
            else
                Popup = new GlassPopup();
            Popup.IsResizable = IsResizable;
            Popup.ResizeRequest += Popup_ResizeRequest;

            Flyout.SizeChangeRequest += Flyout_SizeChangeRequest;
            Flyout.IsActiveUpdated += Flyout_IsActiveUpdated;
            FlyoutServices.Wrappers.Open.Add(this);
        }

        public IFlyout Flyout { get; private set; }

        public IFlyout RootFlyout
        {
            get
            {
                if (Flyout is IFlyoutWrapper) return ((IFlyoutWrapper)Flyout).RootFlyout;
                return Flyout;
            }
        }

        #region Bubble

        public Point ArrowTarget
        {
            get { return Popup.ArrowTarget; }
            set { Popup.ArrowTarget = value; }
        }

        public DockStyle ArrowLocation
        {
            get { return Popup.ArrowLocation; }
            set { Popup.ArrowLocation = value; }
        }

        public double DoubleBlurOpacity
        {
            get { return Popup.DoubleBlurOpacity; }
            set { Popup.DoubleBlurOpacity = value; }
        }

        public void LockUpdating()
        {
            Popup.LockUpdating();
        }

        public void UnlockUpdating()
        {
            Popup.UnlockUpdating();
        }

        private void Popup_ResizeRequest(object Sender, Rectangle NewBounds)
        {
            if (SizeChangeRequest != null) SizeChangeRequest(this, NewBounds.Size + Popup.FramePadding.Size);
        }

        private void Flyout_SizeChangeRequest(IFlyout Sender, Size NewSize)
        {
            if (SizeChangeRequest != null) SizeChangeRequest(this, NewSize + Popup.FramePadding.Size);
        }

        private void Flyout_IsActiveUpdated(IFlyout Sender)
        {
            if (IsActiveUpdated != null) IsActiveUpdated(this);
        }

        #endregion

        #region IFlyout

        public bool IsActive
        {
            get { return Flyout.IsActive; }
        }

        public Rectangle Bounds
        {
            get { return Popup.LayeredBounds; }
            set
            {
                Popup.LayeredBounds = value;
                Flyout.Bounds = Popup.ContentBoundsAbsolute;
            }
        }

        public Rectangle ExtendedDragBounds
        {
            get { return Flyout.ExtendedDragBounds; }
            set { Flyout.ExtendedDragBounds = value; }
        }

        public Size RequestedSize
        {
            get
            {
                if (Flyout.RequestedSize == default(Size)) return default(Size);
                return Flyout.RequestedSize + Popup.FramePadding.Size;
            }
        }

        public double Opacity
        {
            get { return Popup.LayeredOpacity; }
            set
            {
                Popup.LayeredOpacity = value;
                Flyout.Opacity = value;
            }
        }

        public bool Visible
        {
            get { return Popup.VisibleInternal; }
            set
            {
                Popup.VisibleInternal = value;
                Flyout.Visible = value;
            }
        }

        public event FlyoutSizeChangeRequestHandler SizeChangeRequest;

        public event FlyoutEventHandler IsActiveUpdated;

        public void Activate()
        {
            Flyout.Activate();
        }

        public void BringToForeground()
        {
            Popup.BringToFront();
            Flyout.BringToForeground();
        }

        public void Close()
        {
            FlyoutServices.Wrappers.Open.Remove(this);
            Flyout.SizeChangeRequest -= Flyout_SizeChangeRequest;
            Flyout.IsActiveUpdated -= Flyout_IsActiveUpdated;
            Flyout.Close();
            Popup.Close();
        }

        #endregion

        #region IFlyoutInitalizable

        public void PopupInitalize()
        {
            IFlyoutInitalizable Initable = Flyout as IFlyoutInitalizable;
            if (Initable != null) Initable.PopupInitalize();
        }

        public void PopupUninitalize()
        {
            IFlyoutInitalizable Initable = Flyout as IFlyoutInitalizable;
            if (Initable != null) Initable.PopupUninitalize();
        }

        #endregion
    }
}
