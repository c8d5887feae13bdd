/*
 * Draws a skin image as a nine-slice frame: margins L, T, R and B cut each frame into corners that
 * keep their size, edges that stretch along one axis and a center that stretches along both, so
 * one bitmap can cover any destination size. The image is a vertical strip of FrameCount equally
 * tall frames, and FrameOffset picks the source rows of the one to draw. Setters for the image,
 * margins and frame count call UpdateImageMetrics to recompute the middle source sizes that Draw
 * relies on. The Draw overloads funnel into the eight-argument one, which passes each piece to
 * TileBitmap and then to GDIPlusBlt.
 */
namespace RenvaVex.Common.Skinning
{
    using RenvaVex.Common;
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Windows.Forms;

    [Serializable]
    public class SkinBitmap
    {
        /// <summary>
        /// Extra space the drawn frame extends beyond the rectangle a caller passes; it moves only
        /// the destination, never the source slices.
        /// </summary>
        private Padding _OutterMargin = new Padding();
        private string _ImageSource = "";
        /// <summary>
        /// Width and height of the source middle strip: image width minus L and R, and frame height
        /// minus T and B.
        /// </summary>
        private int cxMiddle = 0;
        private int cyMiddle = 0;
        private Bitmap _Image;
        /// <summary>
        /// Code in this assembly that writes this field directly skips UpdateImageMetrics, so
        /// change it through Margin or L, T, R and B.
        /// </summary>
        internal Padding _Margin = new Padding();
        /// <summary>
        /// Choose tiling over stretching for the middle strips; both start false, so edges and
        /// center stretch unless changed.
        /// </summary>
        private bool hTile = false;
        private int _FrameCount = 1;
        private bool vTile = false;

        internal SkinBitmap()
        {
        }

        /// <summary>
        /// Any failure to load the image or the margin file is swallowed, leaving Image null so
        /// Draw paints nothing. Image is set before Margin, so the margin setter recomputes metrics
        /// against the loaded bitmap. Without a margin file all margins stay zero and the whole
        /// frame counts as center.
        /// </summary>
        internal SkinBitmap(string SkinImagePath, string SkinXmlPath)
        {
            this.ImageSource = SkinImagePath;
            try
            {
                using (Bitmap Loaded = new Bitmap(SkinImagePath))
                    this.Image = GraphicsUtils.ImageResizing.DuplicateImage(Loaded);
                if (File.Exists(SkinXmlPath))
                {
                    this.Margin = (Padding)ObjectSerializer.Deserialize(typeof(Padding), SkinXmlPath);
                }
            }
            catch
            {
            }
        }

        public void Draw(Graphics graphics, Rectangle rect)
        {
            this.Draw(graphics, rect.Left, rect.Top, rect.Width, rect.Height, 0xff, 0, false);
        }

        public void Draw(Graphics graphics, Rectangle rect, int alpha, bool OmitCenter)
        {
            this.Draw(graphics, rect.Left, rect.Top, rect.Width, rect.Height, alpha, 0, OmitCenter);
        }

        public void Draw(Graphics graphics, Rectangle rect, int alpha, int Frame)
        {
            this.Draw(graphics, rect.Left, rect.Top, rect.Width, rect.Height, alpha, Frame, false);
        }

        public void Draw(Graphics graphics, int x, int y, int cx, int cy)
        {
            this.Draw(graphics, x, y, cx, cy, 0xff);
        }

        public void Draw(Graphics graphics, int x, int y, int cx, int cy, int alpha)
        {
            this.Draw(graphics, x, y, cx, cy, alpha, 0, false);
        }

        public void Draw(Graphics graphics, int x, int y, int cx, int cy, int alpha, int Frame, bool OmitCenter)
        {
            if (this.Image != null)
            {
                // Frames past the last are ignored; a negative frame passes this check and
                // FrameOffset clamps it to frame 0.
                if (Frame <= (this.FrameCount - 1))
                {
                    // Grow the destination by the outer margin, then keep at least one pixel each
                    // way so the slicing below starts from a positive area.
                    x -= this.OutterMargin.Left;
                    y -= this.OutterMargin.Top;
                    cx += this.OutterMargin.Left + this.OutterMargin.Right;
                    cy += this.OutterMargin.Top + this.OutterMargin.Bottom;
                    cx = Math.Max(cx, 1);
                    cy = Math.Max(cy, 1);
                    // Example: a 30x30 frame with all margins 5, drawn into 100x40, gives cxMiddle
                    // 20 and cyMiddle 20 in the source and cxDest 90, cyDest 30 here, so the
                    // 20-pixel source strip fills 90 pixels.
                    int cxDest = (cx - this.L) - this.R;
                    int cyDest = (cy - this.T) - this.B;
                    // Example: a 30x90 image with FrameCount 3 has ImageHeight 30, so frame 2
                    // reads from row 60; every source y below adds this offset.
                    int ySource = this.FrameOffset(Frame);
                    // Left column: corners copy at L by T and L by B, and the edge between them
                    // spans cyDest, stretching or tiling only vertically.
                    if (this.L > 0)
                    {
                        if (this.T > 0)
                        {
                            this.TileBitmap(graphics, this.Image, x, y, this.L, this.T, 0, ySource, this.L, this.T, false, false, alpha);
                        }
                        if (this.cyMiddle > 0)
                        {
                            this.TileBitmap(graphics, this.Image, x, y + this.T, this.L, cyDest, 0, ySource + this.T, this.L, this.cyMiddle, false, this.vTile, alpha);
                        }
                        if (this.B > 0)
                        {
                            this.TileBitmap(graphics, this.Image, x, (y + this.T) + cyDest, this.L, this.B, 0, (ySource + this.T) + this.cyMiddle, this.L, this.B, false, false, alpha);
                        }
                    }
                    // The middle column is drawn only when the source has a middle strip; its top
                    // and bottom edges spread horizontally across cxDest.
                    if (this.cxMiddle > 0)
                    {
                        if (this.T > 0)
                        {
                            this.TileBitmap(graphics, this.Image, x + this.L, y, cxDest, this.T, this.L, ySource, this.cxMiddle, this.T, this.hTile, false, alpha);
                        }
                        // OmitCenter leaves the inside unpainted; FillCenter fills that same area
                        // using the same geometry.
                        if (!OmitCenter && (this.cyMiddle > 0))
                        {
                            this.TileBitmap(graphics, this.Image, x + this.L, y + this.T, cxDest, cyDest, this.L, ySource + this.T, this.cxMiddle, this.cyMiddle, this.hTile, this.vTile, alpha);
                        }
                        if (this.B > 0)
                        {
                            this.TileBitmap(graphics, this.Image, x + this.L, (y + this.T) + cyDest, cxDest, this.B, this.L, (ySource + this.T) + this.cyMiddle, this.cxMiddle, this.B, this.hTile, false, alpha);
                        }
                    }
                    // The right column is anchored to the right edge of the grown rectangle, and
                    // its source x starts after L plus cxMiddle.
                    if (this.R > 0)
                    {
                        if (this.T > 0)
                        {
                            this.TileBitmap(graphics, this.Image, (x + cx) - this.R, y, this.R, this.T, this.L + this.cxMiddle, ySource, this.R, this.T, false, false, alpha);
                        }
                        if (this.cyMiddle > 0)
                        {
                            this.TileBitmap(graphics, this.Image, (x + cx) - this.R, y + this.T, this.R, cyDest, this.L + this.cxMiddle, ySource + this.T, this.R, this.cyMiddle, false, this.vTile, alpha);
                        }
                        if (this.B > 0)
                        {
                            this.TileBitmap(graphics, this.Image, (x + cx) - this.R, (y + this.T) + cyDest, this.R, this.B, this.L + this.cxMiddle, (ySource + this.T) + this.cyMiddle, this.R, this.B, false, false, alpha);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clamps the frame into 0..FrameCount-1 and multiplies it by the frame height to get the
        /// top source row.
        /// </summary>
        private int FrameOffset(int Frame)
        {
            return (Math.Max(0, Math.Min(Frame, this.FrameCount - 1)) * this.ImageHeight);
        }

        public void FillCenter(Graphics graphics, Rectangle rect, int alpha, SolidBrush CenterBrush)
        {
            this.FillCenter(graphics, rect.X, rect.Y, rect.Width, rect.Height, alpha, CenterBrush);
        }

        /// <summary>
        /// Paints only the region inside the margins, after the same outer-margin growth as Draw,
        /// so it lines up with an OmitCenter draw. Nothing is painted for a transparent brush, a
        /// non-positive alpha, or a rectangle or center smaller than one pixel.
        /// </summary>
        public void FillCenter(Graphics graphics, int x, int y, int cx, int cy, int alpha, SolidBrush CenterBrush)
        {
            if ((CenterBrush.Color != Color.Transparent) && (alpha > 0))
            {
                if (alpha > 0xff)
                {
                    alpha = 0xff;
                }
                if ((cx >= 1) && (cy >= 1))
                {
                    x -= this.OutterMargin.Left;
                    y -= this.OutterMargin.Top;
                    cx += this.OutterMargin.Left + this.OutterMargin.Right;
                    cy += this.OutterMargin.Top + this.OutterMargin.Bottom;
                    cx = Math.Max(cx, 1);
                    cy = Math.Max(cy, 1);
                    int width = (cx - this.L) - this.R;
                    int height = (cy - this.T) - this.B;
                    if ((width >= 1) && (height >= 1))
                    {
                        graphics.FillRectangle(CenterBrush, new Rectangle(x + this.L, y + this.T, width, height));
                    }
                }
            }
        }

        /// <summary>
        /// Copies one source rectangle into one destination rectangle, scaling as needed, and skips
        /// empty areas on either side.
        /// </summary>
        private void GDIPlusBlt(Graphics graphics, int xDest, int yDest, int cxDest, int cyDest, System.Drawing.Image image, int xSource, int ySource, int cxSource, int cySource, int alpha)
        {
            if (((cxDest > 0) && (cyDest > 0)) && ((cxSource > 0) && (cySource > 0)))
            {
                ImageAttributes imageAttr = null;
                // Full opacity draws without attributes; otherwise the matrix keeps red, green and
                // blue and multiplies alpha by alpha/255, so 128 draws at about half opacity.
                if (alpha != 0xff)
                {
                    imageAttr = new ImageAttributes();
                    ColorMatrix newColorMatrix = new ColorMatrix(new float[][] { new float[] { 1f, 0f, 0f, 0f, 0f }, new float[] { 0f, 1f, 0f, 0f, 0f }, new float[] { 0f, 0f, 1f, 0f, 0f }, new float[] { 0f, 0f, 0f, ((float)alpha) / 255f, 0f }, new float[] { 0f, 0f, 0f, 0f, 1f } });
                    imageAttr.SetColorMatrix(newColorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                }
                graphics.DrawImage(image, new Rectangle(xDest, yDest, cxDest, cyDest), xSource, ySource, cxSource, cySource, GraphicsUnit.Pixel, imageAttr, null, IntPtr.Zero);
                // The attributes are created on each call, so they are released right after the
                // draw.
                if (imageAttr != null) imageAttr.Dispose();
            }
        }

        /// <summary>
        /// Returns true on every path.
        /// </summary>
        private bool TileBitmap(Graphics graphics, System.Drawing.Image image, int xDest, int yDest, int cxDest, int cyDest, int xSource, int ySource, int cxSource, int cySource, bool bHTile, bool bVTile, int alpha)
        {
            // Tiling repeats the source at its natural size and clips the last copy, instead of
            // stretching one copy over the whole area.
            if (bHTile || bVTile)
            {
                int cxLeftRun = 0;
                int cxArea;
                int cxChunk = cxSource;
                int cyTopRun = 0;
                int cyArea;
                int cyChunk = cySource;
                // When tiling both ways, the area is cut into rows one source chunk tall, and a
                // recursive call tiles each row horizontally with vertical tiling off.
                if (bHTile && bVTile)
                {
                    while ((cyArea = cyDest - cyTopRun) > 0)
                    {
                        if (cyChunk > cyArea)
                        {
                            cyChunk = cyArea;
                        }
                        this.TileBitmap(graphics, image, xDest, yDest, cxDest, cyChunk, xSource, ySource, cxSource, cyChunk, true, false, alpha);
                        cyTopRun += cyChunk;
                        yDest += cyChunk;
                    }
                    return true;
                }
                if (bHTile)
                {
                    // Example: cxDest 50 with cxSource 20 draws chunks of 20, 20 and 10; the last
                    // one takes only the left 10 pixels of the source.
                    while ((cxArea = cxDest - cxLeftRun) > 0)
                    {
                        if (cxChunk > cxArea)
                        {
                            cxChunk = cxArea;
                        }
                        this.GDIPlusBlt(graphics, xDest, yDest, cxChunk, cyDest, image, xSource, ySource, cxChunk, cySource, alpha);
                        cxLeftRun += cxChunk;
                        xDest += cxChunk;
                    }
                    return true;
                }
                if (bVTile)
                {
                    while ((cyArea = cyDest - cyTopRun) > 0)
                    {
                        if (cyChunk > cyArea)
                        {
                            cyChunk = cyArea;
                        }
                        this.GDIPlusBlt(graphics, xDest, yDest, cxDest, cyChunk, image, xSource, ySource, cxSource, cyChunk, alpha);
                        cyTopRun += cyChunk;
                        yDest += cyChunk;
                    }
                }
                return true;
            }
            // Without tiling, the source is stretched over the destination in a single blit.
            this.GDIPlusBlt(graphics, xDest, yDest, cxDest, cyDest, image, xSource, ySource, cxSource, cySource, alpha);
            return true;
        }

        /// <summary>
        /// Must rerun after any change to the image, margins or frame count, because ImageHeight
        /// depends on FrameCount. Results are zero or negative when the margins exceed the image,
        /// and Draw then skips the pieces that use them.
        /// </summary>
        private void UpdateImageMetrics()
        {
            this.cxMiddle = (this.ImageWidth - this.L) - this.R;
            this.cyMiddle = (this.ImageHeight - this.T) - this.B;
        }

        public int B
        {
            get
            {
                return this._Margin.Bottom;
            }
            set
            {
                this._Margin.Bottom = value;
                this.UpdateImageMetrics();
            }
        }

        public int FrameCount
        {
            get
            {
                return this._FrameCount;
            }
            set
            {
                this._FrameCount = Math.Max(1, value);
                this.UpdateImageMetrics();
            }
        }

        public Bitmap Image
        {
            get
            {
                return this._Image;
            }
            set
            {
                this._Image = value;
                this.UpdateImageMetrics();
            }
        }

        /// <summary>
        /// Height of one frame; integer division drops leftover rows, so a 91-pixel image with 3
        /// frames gives 30.
        /// </summary>
        public int ImageHeight
        {
            get
            {
                if (this._Image == null)
                {
                    return 0;
                }
                return (this._Image.Height / this._FrameCount);
            }
        }

        public string ImageSource
        {
            get
            {
                return this._ImageSource;
            }
            set
            {
                this._ImageSource = value;
            }
        }

        public int ImageWidth
        {
            get
            {
                if (this._Image == null)
                {
                    return 0;
                }
                return this._Image.Width;
            }
        }

        public int L
        {
            get
            {
                return this._Margin.Left;
            }
            set
            {
                this._Margin.Left = value;
                this.UpdateImageMetrics();
            }
        }

        public Padding Margin
        {
            get
            {
                return this._Margin;
            }
            set
            {
                this._Margin = value;
                this.UpdateImageMetrics();
            }
        }

        /// <summary>
        /// The outer-margin setters need no metric update, because the outer margin only moves the
        /// destination.
        /// </summary>
        public int OB
        {
            get
            {
                return this._OutterMargin.Bottom;
            }
            set
            {
                this._OutterMargin.Bottom = value;
            }
        }

        public int OL
        {
            get
            {
                return this._OutterMargin.Left;
            }
            set
            {
                this._OutterMargin.Left = value;
            }
        }

        public Padding OutterMargin
        {
            get
            {
                return this._OutterMargin;
            }
            set
            {
                this._OutterMargin = value;
            }
        }

        public int OR
        {
            get
            {
                return this._OutterMargin.Right;
            }
            set
            {
                this._OutterMargin.Right = value;
            }
        }

        public int OT
        {
            get
            {
                return this._OutterMargin.Top;
            }
            set
            {
                this._OutterMargin.Top = value;
            }
        }

        public int R
        {
            get
            {
                return this._Margin.Right;
            }
            set
            {
                this._Margin.Right = value;
                this.UpdateImageMetrics();
            }
        }

        public int T
        {
            get
            {
                return this._Margin.Top;
            }
            set
            {
                this._Margin.Top = value;
                this.UpdateImageMetrics();
            }
        }

        /// <summary>
        /// Size of a single frame, not of the whole strip.
        /// </summary>
        public System.Drawing.Size Size
        {
            get
            {
                return new System.Drawing.Size(this.ImageWidth, this.ImageHeight);
            }
        }
    }
}
