/*
 * Covers a screen rectangle with a still picture of that same area, so changes underneath stay
 * hidden until the cover is lifted. Enable captures the area with BitBlt into a Bitmap32, pushes
 * it to the layered window at the same screen position and raises the window without activating
 * it. Disable hides the window after a short delay and releases the capture later. Both calls
 * share the two timers, and Enable stops them so a pending hide can't end a new freeze.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenvaVex.Common.Skinning
{
    public class ScreenFreezer : LayeredForm
    {
        Bitmap32 Screenshot;
        /// <summary>
        /// Hides the window 100 ms after Disable; created on first use.
        /// </summary>
        Timer DisableFreezer = null;
        /// <summary>
        /// Releases the screenshot 5 s after Disable; created on first use.
        /// </summary>
        Timer BigDisableFreezer = null;

        public ScreenFreezer()
        {
            this.AutoScaleMode = AutoScaleMode.None;
            this.ControlBox = false;
            this.BackColor = Color.Black;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Text = " ";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.DoubleBuffered = true;
            this.StartPosition = FormStartPosition.Manual;
            // The window is shown as soon as it is constructed, before any image is set.
            this.Visible = true;
        }

        public void Disable()
        {
            if (this.IsDisposed) return;
            if (BigDisableFreezer == null)
            {
                BigDisableFreezer = new Timer();
                BigDisableFreezer.Interval = 5000;
                BigDisableFreezer.Tick += new EventHandler(delegate(object sender, EventArgs e)
                {
                    BigDisableFreezer.Stop();
                    if (Screenshot != null) Screenshot.Dispose();
                    Screenshot = null;
                });
            }

            if (DisableFreezer == null)
            {
                DisableFreezer = new Timer();
                DisableFreezer.Interval = 100;
                DisableFreezer.Tick += new EventHandler(delegate(object sender, EventArgs e)
                {
                    DisableFreezer.Enabled = false;
                    this.Visible = false;
                });
            }

            // Turning the timers off and on restarts their intervals, so repeated Disable calls
            // push both deadlines back. Example: calls at 0 ms and 80 ms hide the window at 180
            // ms.
            DisableFreezer.Enabled = false;
            BigDisableFreezer.Enabled = false;

            DisableFreezer.Enabled = true;
            BigDisableFreezer.Enabled = true;
        }

        public void Enable(Bitmap32 BufferToUse, Rectangle ScreenAreaToFreeze)
        {
            if (this.IsDisposed) return;
            if (DisableFreezer != null) DisableFreezer.Enabled = false;
            if (BigDisableFreezer != null) BigDisableFreezer.Enabled = false;

            // Hidden before capturing, since CAPTUREBLT includes layered windows and would
            // otherwise copy the previous frozen image.
            this.Visible = false;
            // An empty area leaves the freezer hidden and keeps any earlier screenshot.
            if (ScreenAreaToFreeze.Width <= 0 || ScreenAreaToFreeze.Height <= 0) return;

            if (Screenshot != null) Screenshot.Dispose();
            Screenshot = new Bitmap32(ScreenAreaToFreeze.Width, ScreenAreaToFreeze.Height, true);

            Win32.BitBlt(
                Screenshot.GetHdc(),
                0, 0,
                ScreenAreaToFreeze.Width,
                ScreenAreaToFreeze.Height,

                Screenshot.GetScreenHdc(),
                ScreenAreaToFreeze.X,
                ScreenAreaToFreeze.Y,
                Win32.CAPTUREBLT
            );

            // Demo mode paints the capture solid green so the frozen region stands out.
            if (DemoMode)
            {
                using (Graphics g = Graphics.FromImage(Screenshot.Bitmap))
                {
                    g.Clear(Color.Green);
                }
            }

            UpdatePartial(
                Screenshot,
                ScreenAreaToFreeze.Location,
                new Point(0, 0),
                ScreenAreaToFreeze.Size,
                1);

            // Raised to the top of the z-order without taking focus or changing position or size.
            Win32.SetWindowPos(this.Handle, Win32.HWND_TOP, 0, 0, 0, 0, Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);

            this.Visible = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (Screenshot != null) Screenshot.Dispose();
            Screenshot = null;
            base.OnClosed(e);
        }

        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams baseParams = base.CreateParams;
                baseParams.Style = unchecked((int)(0x80000000));

                // ExStyle is assigned rather than ORed, so base extended styles are dropped.
                // Transparent together with layered lets mouse input pass through to the windows
                // below.
                baseParams.ExStyle = (Int32)(Win32.WS_EX_TOPMOST |
                                     Win32.WS_EX_TRANSPARENT |
                                     Win32.WS_EX_TOOLWINDOW |
                                     Win32.WS_EX_LAYERED);

                baseParams.ExStyle |= (int)Win32.WS_EX_NOACTIVATE;
                return baseParams;
            }
        }

        public static bool DemoMode = false;
    }
}
