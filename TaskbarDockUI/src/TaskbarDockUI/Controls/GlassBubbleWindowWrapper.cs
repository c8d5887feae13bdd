using System;
using System.Drawing;
using System.Windows;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using System.Windows.Interop;
using TaskbarDock;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// A glass bubble around a WPF window.
    /// </summary>
    public class GlassBubbleWindowWrapper
    {
        private const double FadeStep = 0.1;

        private readonly Window Window;
        private readonly GlassPopup Popup;
        private readonly System.Windows.Forms.Timer FadeTimer = new System.Windows.Forms.Timer();
        private double FadeTarget;
        private bool CloseAfterFade;
        private Direction Direction;
        private PopupAlignment Alignment;
        private Rectangle TargetBounds;

        public GlassBubbleWindowWrapper(Window Window)
        {
            this.Window = Window;
            Popup = new GlassPopup(new WindowInteropHelper(Window).EnsureHandle());
            Popup.LayeredOpacity = 0;
            Window.Opacity = 0;
            FadeTimer.Interval = 15;
            FadeTimer.Tick += FadeTimer_Tick;
        }

        /// <summary>
        /// The least distance between the bubble and the screen's edges.
        /// </summary>
        public int EdgeBuffer { get; set; }

        /// <summary>
        /// The distance between the bubble and the target.
        /// </summary>
        public int EdgeOffset { get; set; }

        /// <summary>
        /// The window's size is taken as DPI-scaled pixels.
        /// </summary>
        public bool OvercompensateForDPI { get; set; }

        public bool ShowInnerFrame
        {
            get { return Popup.ShowInnerFrame; }
            set { Popup.ShowInnerFrame = value; }
        }

        public bool IsResizable
        {
            get { return Popup.IsResizable; }
            set { Popup.IsResizable = value; }
        }

        /// <summary>
        /// The windows stay shown when a fade-out ends.
        /// </summary>
        public bool AlwaysVisible { get; set; }

        public event Action FadeOutComplete;

        public void SetFlyoutInfo(Direction Direction, PopupAlignment Alignment, Rectangle TargetBounds, bool Param4)
        {
            this.Direction = Direction;
            this.Alignment = Alignment;
            this.TargetBounds = TargetBounds;
        }

        /// <summary>
        /// Sizes the bubble around the window and puts it on the Direction side of the target, centred
        /// on it (with FixBiasTowardsTop, beside a vertical edge, growing upwards from its bottom), kept
        /// on the screen; the window goes into the bubble's content area.
        /// </summary>
        public void UpdateSizePosition()
        {
            Size Content = OvercompensateForDPI
                ? new Size((int)Utils.OvercompensateDPIRound(Window.Width), (int)Utils.OvercompensateDPIRound(Window.Height))
                : new Size((int)Window.Width, (int)Window.Height);
            Rectangle Bubble = new Rectangle(Point.Empty, Content + Popup.FramePadding.Size);
            Point Center = new Point((TargetBounds.Left + TargetBounds.Right) / 2, (TargetBounds.Top + TargetBounds.Bottom) / 2);

            if (Direction == Direction.Up || Direction == Direction.Down)
            {
                Bubble.X = Center.X - Bubble.Width / 2;
                Bubble.Y = Direction == Direction.Up ? TargetBounds.Top - EdgeOffset - Bubble.Height : TargetBounds.Bottom + EdgeOffset;
            }
            else
            {
                Bubble.Y = Alignment == PopupAlignment.FixBiasTowardsTop ? TargetBounds.Bottom - Bubble.Height : Center.Y - Bubble.Height / 2;
                Bubble.X = Direction == Direction.Left ? TargetBounds.Left - EdgeOffset - Bubble.Width : TargetBounds.Right + EdgeOffset;
            }

            Rectangle Screen = System.Windows.Forms.Screen.FromRectangle(TargetBounds).Bounds;
            Screen.Inflate(-EdgeBuffer, -EdgeBuffer);
            Bubble.X = Math.Max(Screen.Left, Math.Min(Bubble.X, Screen.Right - Bubble.Width));
            Bubble.Y = Math.Max(Screen.Top, Math.Min(Bubble.Y, Screen.Bottom - Bubble.Height));

            Popup.LayeredBounds = Bubble;
            Window.Left = Utils.CounteractDPI(Popup.ContentBoundsAbsolute.Left);
            Window.Top = Utils.CounteractDPI(Popup.ContentBoundsAbsolute.Top);
        }

        public void FadeIn()
        {
            CloseAfterFade = false;
            Popup.VisibleInternal = true;
            Window.Show();
            Fade(1);
        }

        public void FadeOut()
        {
            Fade(0);
        }

        public void FadeOutAndClose()
        {
            CloseAfterFade = true;
            Fade(0);
        }

        private void Fade(double Target)
        {
            FadeTarget = Target;
            FadeTimer.Enabled = true;
        }

        private void FadeTimer_Tick(object Sender, EventArgs E)
        {
            double Opacity = Popup.LayeredOpacity;
            Opacity = FadeTarget > Opacity ? Math.Min(FadeTarget, Opacity + FadeStep) : Math.Max(FadeTarget, Opacity - FadeStep);
            Popup.LayeredOpacity = Opacity;
            Window.Opacity = Opacity;
            if (Opacity != FadeTarget) return;

            FadeTimer.Enabled = false;
            if (FadeTarget != 0) return;
            if (!AlwaysVisible)
            {
                Popup.VisibleInternal = false;
                Window.Hide();
            }
            if (FadeOutComplete != null) FadeOutComplete();
            if (CloseAfterFade)
            {
                Window.Close();
                Popup.Close();
            }
        }
    }
}
