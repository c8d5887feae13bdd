using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenvaVex.Common
{
    /// <summary>
    /// A per-pixel-alpha window: its content is a 32-bit premultiplied Bitmap32 put on screen with
    /// UpdateLayeredWindow, at a screen position and a constant opacity.
    /// </summary>
    public class LayeredForm : Form
    {
        private const int WS_EX_LAYERED = 0x80000;
        private const int ULW_ALPHA = 2;

        public LayeredForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_LAYERED;
                return cp;
            }
        }

        /// <summary>
        /// Opacity runs from 0 to 1.
        /// </summary>
        public void Update(Bitmap32 Bitmap, Point Location, double Opacity)
        {
            UpdatePartial(Bitmap, Location, Point.Empty, Bitmap.Size, (int)Math.Round(255 * Opacity));
        }

        /// <summary>
        /// Shows Size pixels of the bitmap from SourceOffset; Opacity runs from 0 to 255.
        /// </summary>
        public void UpdatePartial(Bitmap32 Bitmap, Point Location, Point SourceOffset, Size Size, int Opacity)
        {
            Win32.Point Destination = new Win32.Point(Location);
            Win32.Point Source = new Win32.Point(SourceOffset);
            SIZE WindowSize = new SIZE { cx = Size.Width, cy = Size.Height };
            Bitmap32.BLENDFUNCTION Blend = new Bitmap32.BLENDFUNCTION(Bitmap32.AC_SRC_OVER, 0x00, (byte)Math.Max(0, Math.Min(Opacity, 255)), Bitmap32.AC_SRC_ALPHA);
            UpdateLayeredWindow(Handle, Bitmap.GetScreenHdc(), ref Destination, ref WindowSize, Bitmap.GetHdc(), ref Source, 0, ref Blend, ULW_ALPHA);
            Bitmap.ReleaseScreenHdc();
        }

        /// <summary>
        /// The same bitmap again, with a new opacity (0 to 1).
        /// </summary>
        public void UpdateOpacityOnly(Bitmap32 Bitmap, Point Location, double Opacity)
        {
            Update(Bitmap, Location, Opacity);
        }

        public void UpdatePositionOnly(Point Location)
        {
            Win32.SetWindowPos(Handle, IntPtr.Zero, Location.X, Location.Y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref Win32.Point pptDst, ref SIZE psize, IntPtr hdcSrc, ref Win32.Point pptSrc, int crKey, ref Bitmap32.BLENDFUNCTION pblend, int dwFlags);
    }
}
