/*
 * Recolours, hue-shifts and reads the alpha of 32-bit ARGB bitmaps in place by locking their bits
 * and walking every pixel as blue, green, red, alpha bytes. It also converts colours between RGB
 * and two hue models. Colorize and HueShift both go through RotateColor, which converts to HSL and
 * back in one body; for Colorize the tint is first lightened there, then laid over each pixel's
 * gray level by GetColorFromGradient. Alongside these sit easing curves over 0–1, proportional
 * resizing into new 32bpp bitmaps, icon-handle conversion that keeps alpha through GDI calls,
 * rounded outline paths and ready-made GDI+ colour matrices. The pixel methods change and return
 * the same bitmap instance instead of a copy, so callers who need the original must duplicate it
 * first.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Resources;
using System.Runtime.InteropServices;

namespace RenvaVex.Common
{
    /// <summary>
    /// Holds only nested helper types grouped by purpose; it has no members of its own.
    /// </summary>
    public class GraphicsUtils
    {
        /// <summary>
        /// Stateless easing functions that map progress in 0–1 onto a curve, plus a conversion from
        /// a bitmap's alpha to a clip region.
        /// </summary>
        public static class Algorithms
        {
            /// <summary>
            /// Cosine ease-in-out, 0.5 − 0.5·cos(πd): flat at both ends and 0.5 at d = 0.5; d =
            /// 0.25 gives about 0.146. Inputs outside 0–1 are not clamped and the curve keeps
            /// oscillating.
            /// </summary>
            public static double SmoothCurve(double d)
            {
                // The endpoints are returned exactly as given instead of going through the cosine.
                if (d == 1 || d == 0)
                    return d;
                else
                    return 0.5 - 0.5 * Math.Cos(Math.PI * d);
            }

            /// <summary>
            /// Quadratic ease-in: slow start, d = 0.5 gives 0.25. No endpoint shortcut is needed
            /// because 0 and 1 square to themselves.
            /// </summary>
            public static double EaseQuad(double d)
            {
                return d * d;
            }

            /// <summary>
            /// Quarter-cosine ease-in, 1 − cos(dπ/2): slope is zero at 0 and steepest at 1; d = 0.5
            /// gives about 0.293.
            /// </summary>
            public static double EaseInSin(double d)
            {
                if (d == 1 || d == 0)
                    return d;
                else
                    return 1 - Math.Cos(d * Math.PI / 2);
            }

            /// <summary>
            /// Quarter-sine ease-out, sin(dπ/2): steepest at 0 and flat at 1, with 0 and 1 returned
            /// unchanged; d = 0.5 gives about 0.707.
            /// </summary>
            public static double EaseOutSin(double d)
            {
                if (d == 1 || d == 0)
                    return d;
                else
                    return Math.Sin(d * Math.PI / 2);
            }

            /// <summary>
            /// Builds a clip region from a bitmap's alpha. Each row adds at most one rectangle one
            /// pixel high, covering a run of pixels whose alpha exceeds 128, and all rows are
            /// unioned into a single Region.
            /// </summary>
            public static unsafe Region BitmapToRegion(Bitmap Image)
            {
                // A zero-sized bitmap yields a default-constructed Region without locking any
                // bits.
                if (Image.Width == 0 || Image.Height == 0)
                    return new Region();

                // Locking as Format32bppArgb makes GDI+ present every pixel as four bytes in blue,
                // green, red, alpha order, whatever the stored format. The alpha read at offset 3
                // below depends on that order.
                System.Drawing.Imaging.BitmapData MyBitmap = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                if (MyBitmap.Scan0 == IntPtr.Zero)
                    return new Region();
                // The loop moves one pointer through all rows without using Stride. That only
                // works when rows are packed at exactly four bytes per pixel, so any other layout
                // is turned away.
                if (MyBitmap.Stride != (MyBitmap.Width * 4))
                    return new Region();

                // Stays null until the first row with a span, so the first rectangle creates the
                // region and later ones are unioned into it.
                Region R = null;
                int Bpp = 4;
                // The pointer is never reset per row; it runs straight from one row into the next,
                // which relies on the packed-stride check above.
                byte* SrcPos = (byte*)(void*)MyBitmap.Scan0;

                for (int y = 0; y < MyBitmap.Height; y++)
                {
                    // s and e mark the first and last opaque column found in the current row; −1
                    // means none yet.
                    int s = -1;
                    int e = -1;
                    // Cleared at the first non-opaque pixel once a span has started, so opaque
                    // pixels after a gap are ignored.
                    bool EmptyAfter = true;
                    for (int x = 0; x < MyBitmap.Width; x++)
                    {
                        if(EmptyAfter)
                        {
                            // Alpha is the byte at offset 3. Only values strictly above 128 count,
                            // so 128 itself is treated as transparent.
                            if (*(SrcPos + 3) > 128)
                            {
                                if (s < 0)
                                    s = x;
                                e = x;
                            }
                            else if(s >= 0)
                                EmptyAfter = false;
                        }

                        // Advances for every pixel, even after the span has ended, so the pointer
                        // reaches the start of the next row.
                        SrcPos += Bpp;
                    }

                    // We have a rectangle
                    if (s >= 0)
                    {
                        // A row adds a rectangle from its run's first to its last pixel, one pixel
                        // wide for a lone pixel. Rows with no pixel above 128 keep s and e at −1 and
                        // add nothing.
                        if (R == null)
                            R = new Region(new Rectangle(s, y, e - s + 1, 1));
                        else
                            R.Union(new Rectangle(s, y, e - s + 1, 1));
                    }
                }

                // With no qualifying row the result is still a Region object, never null.
                if (R == null)
                    R = new Region();

                // Releases the pixel lock so the bitmap can be drawn or locked again.
                Image.UnlockBits(MyBitmap);
                return R;
            }
        }

        /// <summary>
        /// Plain container for a hue, saturation, lightness triple as RGBtoHSL returns it: H in
        /// degrees within 0–360, S and L on a 0–255 scale.
        /// </summary>
        public struct HslColor
        {
            // In computer space 360 is never seen and two wrap to become 0, reducing range of values by 1
            public static int HMin = 0;
            public static int HMax = 360;
            public static int SMin = 0;
            public static int SMax = 255;
            public static int LMin = 0;
            public static int LMax = 240;
            /// <summary>
            /// The fields are public and unchecked, so any double is accepted.
            /// </summary>
            public double H;
            public double S;
            public double L;

            /// <summary>
            /// Stores the values as given, without clamping or wrapping hue.
            /// </summary>
            public HslColor(double H, double S, double L)
            {
                this.H = H;
                this.S = S;
                this.L = L;
            }
        }

        /// <summary>
        /// Per-pixel colour operations in an HSL model with hue in degrees and saturation and
        /// lightness scaled 0–255. The bitmap methods lock the image as 32bpp ARGB and rewrite only
        /// the three colour bytes, leaving alpha untouched.
        /// </summary>
        public static class HslFilter
        {
            /// <summary>
            /// Tints a bitmap in place. Each pixel's colour is replaced by the prepared tint,
            /// scaled by the pixel's gray level: dark pixels go toward black, bright pixels toward
            /// white, and mid-gray gets the tint itself.
            /// </summary>
            public static unsafe Bitmap Colorize(Bitmap Image, Color ColorizeColor)
            {
                // Empty bitmaps are returned unchanged without locking.
                if (Image.Width == 0 || Image.Height == 0)
                    return Image;

                System.Drawing.Imaging.BitmapData MyBitmap = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                // Unlocks before returning early so the bitmap is not left locked.
                if (MyBitmap.Scan0 == IntPtr.Zero)
                {
                    Image.UnlockBits(MyBitmap);
                    return Image;
                }
                if (MyBitmap.Stride != (MyBitmap.Width * 4))
                {
                    Image.UnlockBits(MyBitmap);
                    return Image;
                }

                // rotate
                ColorizeColor = RotateColor(ColorizeColor, 0, true);

                // The tint has just been rotated by 0° with DoubleLum set. That keeps its hue and
                // saturation but remaps lightness L to 127.5 + L/2, so pure red (L 127.5) ends at
                // L 191.25 and becomes (255, 127, 127).
                int Bpp = 4;
                byte* SrcPos = (byte*)(void*)MyBitmap.Scan0;
                int Total = MyBitmap.Height * MyBitmap.Width;

                for (int i = 0; i < Total; i++)
                {
                    // Bytes are read as B at +0, G at +1 and R at +2 into an opaque Color. Because
                    // alpha is 255 here, ColorToGray never takes its transparent-pixel shortcut on
                    // this path.
                    Color px = Color.FromArgb(255, *(SrcPos + 2), *(SrcPos + 1), *SrcPos);
                    // Only offsets 2, 1 and 0 are written back, so the original alpha byte at
                    // offset 3 stays as it was.
                    px = ColorizePixel(px, ColorizeColor);
                    *(SrcPos + 2) = px.R;
                    *(SrcPos + 1) = px.G;
                    *SrcPos = px.B;

                    SrcPos += Bpp;
                }

                // Returns the same instance that was passed in, now modified.
                Image.UnlockBits(MyBitmap);
                return Image;
            }

            /// <summary>
            /// Maps each pixel onto a two-colour ramp using the average of its channels, Lum
            /// (0–255). Output is ColorBlack weighted by (255 − Lum)/255 plus ColorWhite weighted by
            /// Lum/255, so Lum 0 yields ColorBlack and Lum 255 yields ColorWhite. Example: Lum 51
            /// with ColorBlack (255,0,0) and ColorWhite (0,0,255) gives R 204 and B 51.
            /// </summary>
            public static unsafe Bitmap ColorizeViaGadient(Bitmap Image, Color ColorBlack, Color ColorWhite)
            {
                if (Image.Width == 0 || Image.Height == 0)
                    return Image;

                System.Drawing.Imaging.BitmapData MyBitmap = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                if (MyBitmap.Scan0 == IntPtr.Zero)
                {
                    Image.UnlockBits(MyBitmap);
                    return Image;
                }
                if (MyBitmap.Stride != (MyBitmap.Width * 4))
                {
                    Image.UnlockBits(MyBitmap);
                    return Image;
                }

                int Bpp = 4;
                byte* SrcPos = (byte*)(void*)MyBitmap.Scan0;
                int Total = MyBitmap.Height * MyBitmap.Width;

                for (int i = 0; i < Total; i++)
                {
                    // Plain average of the three colour bytes. The sum is at most 765, so the
                    // quotient always fits a byte.
                    byte Lum = (byte)((*(SrcPos + 2) + *(SrcPos + 1) + *(SrcPos + 0)) / 3);
                    byte WhiteWeight = Lum;
                    // BlackWeight + WhiteWeight is always 255, so each weighted sum below is at
                    // most 255 and the byte casts never wrap.
                    byte BlackWeight = (byte)(255 - Lum);

                    *(SrcPos + 2) = (byte)((ColorBlack.R * BlackWeight / 255) + (ColorWhite.R * WhiteWeight / 255));
                    *(SrcPos + 1) = (byte)((ColorBlack.G * BlackWeight / 255) + (ColorWhite.G * WhiteWeight / 255));
                    *(SrcPos + 0) = (byte)((ColorBlack.B * BlackWeight / 255) + (ColorWhite.B * WhiteWeight / 255));

                    SrcPos += Bpp;
                }

                Image.UnlockBits(MyBitmap);
                return Image;
            }

            /// <summary>
            /// Blends the full Colorize result with the original colour in proportion
            /// PercentToColorize. 0 leaves the colours unchanged, 1 gives exactly the two-argument
            /// result, and alpha is kept.
            /// </summary>
            public static unsafe Bitmap Colorize(Bitmap Image, Color ColorizeColor, double PercentToColorize)
            {
                if (Image.Width == 0 || Image.Height == 0)
                    return Image;

                System.Drawing.Imaging.BitmapData MyBitmap = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                if (MyBitmap.Scan0 == IntPtr.Zero)
                    return Image;
                if (MyBitmap.Stride != (MyBitmap.Width * 4))
                    return Image;

                // Same tint preparation as the two-argument overload: hue and saturation are kept
                // and lightness is lifted into the upper half.
                ColorizeColor = RotateColor(ColorizeColor, 0, true);

                // Both weights are truncated. Example for 0.25: UnColorized 191 and Colorized 63,
                // so a colorized R of 200 over an original 100 gives (200·63 + 100·191)/255 = 124.
                int UnColorized = (int)(255 * (1 - PercentToColorize));
                int Colorized = (int)(255 * (PercentToColorize));

                // LEARNED ANOTHER TRAP. If pixel data format is Indexed32bppArgb, 
                // its not just Blue, Green, Red, Alpha, this order varies!
                int Bpp = 4;
                byte* SrcPos = (byte*)(void*)MyBitmap.Scan0;
                int Total = MyBitmap.Height * MyBitmap.Width;

                for (int i = 0; i < Total; i++)
                {
                    // Each channel byte is read for the blend before it is overwritten, so the
                    // original colour is still available when the mix is computed.
                    Color px = Color.FromArgb(255, *(SrcPos + 2), *(SrcPos + 1), *SrcPos);
                    px = ColorizePixel(px, ColorizeColor);
                    *(SrcPos + 2) = (byte)((px.R * Colorized + *(SrcPos + 2) * UnColorized) / 255);
                    *(SrcPos + 1) = (byte)((px.G * Colorized + *(SrcPos + 1) * UnColorized) / 255);
                    *SrcPos = (byte)((px.B * Colorized + *SrcPos * UnColorized) / 255);

                    SrcPos += Bpp;
                }

                Image.UnlockBits(MyBitmap);
                return Image;
            }

            /// <summary>
            /// Applies the same tint preparation as Colorize to one colour, so a swatch matches
            /// Colorize's result for a pixel of that colour. Unlike the bitmap path, the pixel's
            /// own alpha goes through, so alpha 0 gives gray 0 and black.
            /// </summary>
            public static Color ColorizeSinglePixel(Color PixelColor, Color ColorizeColor)
            {
                ColorizeColor = RotateColor(ColorizeColor, 0, true);
                return ColorizePixel(PixelColor, ColorizeColor);
            }

            /// <summary>
            /// One pixel's pipeline: gray level from ColorToGray, then a colour from the tint
            /// gradient, then the source alpha reattached.
            /// </summary>
            private static Color ColorizePixel(Color PixelColor, Color Colorize)
            {
                // Get gray value, amount of white
                int gray = ColorToGray(PixelColor);

                // Colorize pixel
                Color Colorized = GetColorFromGradient(gray, Colorize);

                // Build color while retaining alpha of source
                return Color.FromArgb(PixelColor.A, Colorized.R, Colorized.G, Colorized.B);
            }

            /// <summary>
            /// Gray level is the root mean square of R, G and B, which weights bright channels more
            /// than an average does. Example: (255, 0, 0) gives sqrt(65025 / 3) ≈ 147, where an
            /// average would give 85.
            /// </summary>
            private static int ColorToGray(Color color)
            {
                // Ignore totally transparent pixels
                if (color.A == 0)
                    return 0;
                int r = color.R;
                int g = color.G;
                int b = color.B;
                long w =
                    r * r +
                    g * g +
                    b * b;
                // Truncated to int. It stays within 0–255 because the mean of the squares never
                // exceeds 255².
                return (int)Math.Sqrt(w / 3.0);
            }

            /// <summary>
            /// Three-point gradient black → tint → white, indexed by gray level: 0 gives black, 128
            /// gives the tint exactly, and higher values mix toward white.
            /// </summary>
            private static Color GetColorFromGradient(int AmountOfWhite, Color ColorizeColor)
            {
                // Dark half: the tint is scaled down linearly. Example: gray 64 with tint R 200
                // gives 200·64/128 = 100.
                if (AmountOfWhite < 128)
                {
                    return Color.FromArgb(
                         (ColorizeColor.R * AmountOfWhite) / 128,
                         (ColorizeColor.G * AmountOfWhite) / 128,
                         (ColorizeColor.B * AmountOfWhite) / 128);
                }
                else
                {
                    // Mirrors the level so 128 stays 128 and 255 becomes 1; AmountOfWhite and 128
                    // − AmountOfWhite then weight tint and white. Example: gray 192 becomes 64,
                    // giving (200·64 + 255·64)/128 = 227 for tint R 200. Every channel stays
                    // within 255.
                    AmountOfWhite = 256 - AmountOfWhite;

                    return Color.FromArgb(
                    ((ColorizeColor.R * AmountOfWhite) + (255 * (128 - AmountOfWhite))) / 128,
                    ((ColorizeColor.G * AmountOfWhite) + (255 * (128 - AmountOfWhite))) / 128,
                    ((ColorizeColor.B * AmountOfWhite) + (255 * (128 - AmountOfWhite))) / 128);
                }
            }

            /// <summary>
            /// Rotates the hue of every pixel in place by RotateAmount degrees through RotateColor,
            /// keeping saturation, lightness and the alpha byte. Example: 120 turns pure red into
            /// pure green.
            /// </summary>
            public static unsafe Bitmap HueShift(Bitmap Image, int RotateAmount)
            {
                if (Image.Width == 0 || Image.Height == 0)
                    return Image;

                System.Drawing.Imaging.BitmapData MyBitmap = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

                if (MyBitmap.Scan0 == IntPtr.Zero)
                {
                    Image.UnlockBits(MyBitmap);
                    return Image;
                }
                if (MyBitmap.Stride != (MyBitmap.Width * 4))
                {
                    Image.UnlockBits(MyBitmap);
                    return Image;
                }

                // LEARNED ANOTHER TRAP. If pixel data format is Indexed32bppArgb, 
                // its not just Blue, Green, Red, Alpha, this order varies!
                int Bpp = 4;
                byte* SrcPos = (byte*)(void*)MyBitmap.Scan0;
                int Total = MyBitmap.Height * MyBitmap.Width;

                for (int i = 0; i < Total; i++)
                {
                    Color px = Color.FromArgb(255, *(SrcPos + 2), *(SrcPos + 1), *SrcPos);
                    // RotateColor wraps the hue only once in each direction, so amounts from −360
                    // to 360 keep it within 0–360.
                    px = RotateColor(px, RotateAmount);
                    *(SrcPos + 2) = px.R;
                    *(SrcPos + 1) = px.G;
                    *SrcPos = px.B;

                    SrcPos += Bpp;
                }

                Image.UnlockBits(MyBitmap);
                return Image;
            }

            /// <summary>
            /// Hue rotation without the lightness remap.
            /// </summary>
            private static Color RotateColor(Color c, int Rotate)
            {
                return RotateColor(c, Rotate, false);
            }

            /// <summary>
            /// Converts to HSL (hue in degrees, saturation and lightness 0–255), adds Rotate to the
            /// hue, optionally compresses lightness, and converts back. This is RGBtoHSL followed
            /// by HSLtoRGB in one body; the locals r, g and b hold the channels at the start and at
            /// the end.
            /// </summary>
            private static Color RotateColor(Color c, int Rotate, bool DoubleLum)
            {
                int Rnew = Rotate;
                int Gnew = 0;
                int Bnew = 0;
                double Slide = 127 * Gnew / 100.0;
                double Lslide = 127 * Bnew / 100.0;

                // Calculate Luminance, range:  0 <-> 255,

                double r = c.R;
                double g = c.G;
                double b = c.B;
                double hNew;
                double sNew;

                // Find maximum L value and minimum L value
                double var_Min = r;
                if (g < var_Min) var_Min = g;
                if (b < var_Min) var_Min = b;

                double var_Max = r;
                double del_Max;
                // The largest channel picks where the hue sector starts: red 0°, green 120°, blue
                // 240°. del_R is the difference of the other two channels, ordered so hue grows
                // around the circle. Ties keep the earlier channel.
                double H_Offset = 0;
                double del_R = g - b;
                if (g > var_Max)
                {
                    var_Max = g;
                    H_Offset = 120; //2 * 60
                    del_R = b - r;
                }
                if (b > var_Max)
                {
                    var_Max = b;
                    H_Offset = 240; //4 * 60
                    del_R = r - g;
                }

                del_Max = var_Max - var_Min;
                double L_New = 0.5 * (var_Max + var_Min);

                // A gray has no defined hue; hue and saturation are set to 0 so the conversion
                // back yields that gray.
                if (del_Max == 0)
                {
                    hNew = 0; // undefined
                    sNew = 0;
                }
                else
                {
                    // Saturation uses separate formulas for the dark and light halves, scaled to
                    // 0–255 through the 255 and 510 constants. Example: (255, 0, 0) has lightness
                    // 127.5, takes the second branch and gets 255·255/255 = 255.
                    if (L_New < 127.5)
                    {
                        sNew = 255 * del_Max / (var_Max + var_Min);
                    }
                    else
                    {
                        sNew = 255 * del_Max / (510 - var_Max - var_Min);
                    }

                    // Example: (255, 128, 0) has red as maximum, del_R 128 and del_Max 255, giving
                    // a hue of 60·128/255 ≈ 30°.
                    hNew = H_Offset + 60 * del_R / del_Max;

                    // When red is the maximum and blue exceeds green the value comes out negative,
                    // so it is wrapped into 0–360.
                    if (hNew < 0) hNew = hNew + 360;
                    if (hNew >= 360) hNew = hNew - 360;
                }

                // The rotation is applied only after the colour is fully in HSL form.
                hNew = hNew + Rnew;
                if (hNew >= 360) hNew = hNew - 360;
                if (hNew < 0) hNew = hNew + 360;

                sNew = sNew + Slide;
                if (sNew < 0) sNew = 0;
                if (sNew > 255) sNew = 255;


                L_New = L_New + Lslide;
                // DoubleLum maps lightness 0–255 linearly onto 127.5–255, so every result is at
                // least mid-light.
                if (DoubleLum)
                    L_New = 127.5 + (L_New / 255.0 * 127.5);
                if (L_New < 0) L_New = 0;
                if (L_New > 255) L_New = 255;

                // Zero saturation means gray, so all three channels equal the lightness. On return
                // every channel is truncated to int and the input alpha is carried over.
                if (sNew == 0)
                {
                    r = L_New;
                    g = L_New;
                    b = L_New;
                }
                else
                {
                    double var_1;
                    if (L_New < 127.5)
                    {
                        // var_1 and var_2 are the upper and lower channel bounds;
                        // 0.00392156862745098 is 1/255 and rescales saturation from 0–255.
                        var_1 = 0.00392156862745098 * L_New * (255 + sNew);
                    }
                    else
                    {
                        var_1 = L_New + sNew - (0.00392156862745098 * sNew * L_New);
                    }
                    // Example: lightness 127.5 and saturation 255 give var_1 = 255 and var_2 = 0,
                    // the full channel range.
                    double var_2 = 2 * L_New - var_1;

                    double Hue2Rgb;

                    // R
                    Hue2Rgb = hNew + 120;
                    // All three channels sample one piecewise curve at different offsets: red at
                    // hue + 120°, green at the hue, blue at hue − 120°, each wrapped into 0–360.
                    if (Hue2Rgb >= 360) Hue2Rgb = Hue2Rgb - 360;

                    // The curve rises from var_2 to var_1 over 0–60° (0.0166666666666667 is 1/60),
                    // holds var_1 up to 180°, falls over 180–240° and stays at var_2 beyond that.
                    // Example: hue 0 puts red at 120°, so red gets var_1.
                    if (Hue2Rgb < 60)
                    {
                        r = var_2 + (var_1 - var_2) * Hue2Rgb * 0.0166666666666667;
                    }
                    else
                    {
                        if (Hue2Rgb < 180)
                        {
                            r = var_1;
                        }
                        else
                        {
                            if (Hue2Rgb < 240)
                            {
                                r = var_2 + (var_1 - var_2) * (4 - (Hue2Rgb * 0.0166666666666667));
                            }
                            else
                            {
                                r = var_2;
                            }
                        }
                    }

                    // G
                    Hue2Rgb = hNew;

                    if (Hue2Rgb < 60)
                    {
                        g = var_2 + (var_1 - var_2) * Hue2Rgb * 0.0166666666666667;
                    }
                    else
                    {
                        if (Hue2Rgb < 180)
                        {
                            g = var_1;
                        }
                        else
                        {
                            if (Hue2Rgb < 240)
                            {
                                g = var_2 + (var_1 - var_2) * (4 - (Hue2Rgb * 0.0166666666666667));
                            }
                            else
                            {
                                g = var_2;
                            }
                        }
                    }

                    // B
                    Hue2Rgb = hNew - 120;
                    // Example: hue 0 puts blue at 240°, past the falling segment, so blue gets
                    // var_2.
                    if (Hue2Rgb < 0) Hue2Rgb = Hue2Rgb + 360;

                    if (Hue2Rgb < 60)
                    {
                        b = var_2 + (var_1 - var_2) * Hue2Rgb * 0.0166666666666667;
                    }
                    else
                    {
                        if (Hue2Rgb < 180)
                        {
                            b = var_1;
                        }
                        else
                        {
                            if (Hue2Rgb < 240)
                            {
                                b = var_2 + (var_1 - var_2) * (4 - (Hue2Rgb * 0.0166666666666667));
                            }
                            else
                            {
                                b = var_2;
                            }
                        }
                    }

                }


                // This function returns an RGB value from 0-255
                return Color.FromArgb(c.A,
                    (int)(r),
                    (int)(g),
                    (int)(b));
            }

            /// <summary>
            /// Gives the first half of RotateColor's conversion as an HslColor, with H in degrees
            /// within 0–360 and S and L on 0–255. Example: (0, 0, 255) gives H 240, S 255, L 127.5.
            /// </summary>
            public static HslColor RGBtoHSL(Color c)
            {
                int Gnew = 0;
                int Bnew = 0;
                double Slide = 127 * Gnew / 100.0;
                double Lslide = 127 * Bnew / 100.0;

                // Calculate Luminance, range:  0 <-> 255,

                double r = c.R;
                double g = c.G;
                double b = c.B;
                double hNew;
                double sNew;

                // Find maximum L value and minimum L value
                double var_Min = r;
                if (g < var_Min) var_Min = g;
                if (b < var_Min) var_Min = b;

                double var_Max = r;
                double del_Max;
                double H_Offset = 0;
                double del_R = g - b;
                if (g > var_Max)
                {
                    var_Max = g;
                    H_Offset = 120; //2 * 60
                    del_R = b - r;
                }
                if (b > var_Max)
                {
                    var_Max = b;
                    H_Offset = 240; //4 * 60
                    del_R = r - g;
                }

                del_Max = var_Max - var_Min;
                double L_New = 0.5 * (var_Max + var_Min);

                // Grays report hue 0 and saturation 0.
                if (del_Max == 0)
                {
                    hNew = 0; // undefined
                    sNew = 0;
                }
                else
                {
                    if (L_New < 127.5)
                    {
                        sNew = 255 * del_Max / (var_Max + var_Min);
                    }
                    else
                    {
                        sNew = 255 * del_Max / (510 - var_Max - var_Min);
                    }

                    hNew = H_Offset + 60 * del_R / del_Max;

                    if (hNew < 0) hNew = hNew + 360;
                    if (hNew >= 360) hNew = hNew - 360;
                }

                return new HslColor(hNew, sNew, L_New);
            }

            /// <summary>
            /// Inverse of RGBtoHSL on the same scales; the result is always fully opaque and its
            /// channels are truncated. Example: H 120, S 255, L 127.5 gives pure green.
            /// </summary>
            public static Color HSLtoRGB(double H, double S, double L)
            {
                double R, B, G;

                // Zero saturation goes straight to gray whatever H is.
                if (S == 0)
                {
                    R = L;                      //RGB results from 0 to 255
                    G = L;
                    B = L;
                }
                else
                {
                    double var_1;
                    // Inputs are not clamped. H should be within 0–360, as RGBtoHSL produces it,
                    // because the ±120° offsets below are wrapped only once.
                    if (L < 127.5)
                    {
                        var_1 = 0.00392156862745098 * L * (255 + S);
                    }
                    else
                    {
                        var_1 = L + S - (0.00392156862745098 * S * L);
                    }
                    // Example: L 63.75 with S 255 gives var_1 = 63.75·510/255 = 127.5 and var_2 =
                    // 0, a half-bright pure hue.
                    double var_2 = 2 * L - var_1;

                    double Hue2Rgb;

                    // R
                    Hue2Rgb = H + 120;
                    if (Hue2Rgb >= 360) Hue2Rgb = Hue2Rgb - 360;

                    // Same piecewise curve as RotateColor: rise over 0–60°, plateau to 180°, fall
                    // to 240°, floor after.
                    if (Hue2Rgb < 60)
                    {
                        R = var_2 + (var_1 - var_2) * Hue2Rgb * 0.0166666666666667;
                    }
                    else
                    {
                        if (Hue2Rgb < 180)
                        {
                            R = var_1;
                        }
                        else
                        {
                            if (Hue2Rgb < 240)
                            {
                                R = var_2 + (var_1 - var_2) * (4 - (Hue2Rgb * 0.0166666666666667));
                            }
                            else
                            {
                                R = var_2;
                            }
                        }
                    }

                    // G
                    Hue2Rgb = H;

                    if (Hue2Rgb < 60)
                    {
                        G = var_2 + (var_1 - var_2) * Hue2Rgb * 0.0166666666666667;
                    }
                    else
                    {
                        if (Hue2Rgb < 180)
                        {
                            G = var_1;
                        }
                        else
                        {
                            if (Hue2Rgb < 240)
                            {
                                G = var_2 + (var_1 - var_2) * (4 - (Hue2Rgb * 0.0166666666666667));
                            }
                            else
                            {
                                G = var_2;
                            }
                        }
                    }

                    // B
                    Hue2Rgb = H - 120;
                    if (Hue2Rgb < 0) Hue2Rgb = Hue2Rgb + 360;

                    if (Hue2Rgb < 60)
                    {
                        B = var_2 + (var_1 - var_2) * Hue2Rgb * 0.0166666666666667;
                    }
                    else
                    {
                        if (Hue2Rgb < 180)
                        {
                            B = var_1;
                        }
                        else
                        {
                            if (Hue2Rgb < 240)
                            {
                                B = var_2 + (var_1 - var_2) * (4 - (Hue2Rgb * 0.0166666666666667));
                            }
                            else
                            {
                                B = var_2;
                            }
                        }
                    }

                }

                return Color.FromArgb(255,
                    (int)R, (int)G, (int)B);
            }
        }

        /// <summary>
        /// Hue, saturation and brightness stored on a 0–255 scale, where hue 255 stands for 360°.
        /// Values are clamped when constructed and read-only from outside the struct.
        /// </summary>
        public struct HSBColor
        {
            private float h;
            private float s;
            private float b;
            public static int HMin = 0;
            public static int HMax = 255;
            public static int SMin = 2;
            public static int SMax = 254;
            public static int BMin = 1;
            public static int BMax = 254;


            /// <summary>
            /// Each component is clamped into 0–255, so for example a hue of 300 becomes 255.
            /// </summary>
            public HSBColor(float h, float s, float b)
            {
                this.h = Math.Min(Math.Max(h, 0), 255);
                this.s = Math.Min(Math.Max(s, 0), 255);
                this.b = Math.Min(Math.Max(b, 0), 255);
            }

            /// <summary>
            /// Takes its components from FromColor; the colour's alpha is not kept.
            /// </summary>
            public HSBColor(Color color)
            {
                HSBColor temp = FromColor(color);
                this.h = temp.h;
                this.s = temp.s;
                this.b = temp.b;
            }

            public float H
            {
                get
                {
                    return h;
                }
            }

            public float S
            {
                get
                {
                    return s;
                }
            }

            public float B
            {
                get
                {
                    return b;
                }
            }

            /// <summary>
            /// Converts back to RGB on every read, and the result is always fully opaque.
            /// </summary>
            public Color Color
            {
                get
                {
                    return FromHSB(this);
                }
            }

            /// <summary>
            /// HSV-to-RGB: brightness is the largest channel, and saturation sets the spread dif =
            /// b·s/255 below it. The hue, rescaled to degrees, picks one of six 60° sectors in
            /// which one channel ramps between min and max.
            /// </summary>
            public static Color FromHSB(HSBColor hsbColor)
            {
                float r = hsbColor.b;
                float g = hsbColor.b;
                float b = hsbColor.b;
                // Zero saturation leaves all three channels at the brightness, a gray.
                if (hsbColor.s != 0)
                {
                    float max = hsbColor.b;
                    float dif = hsbColor.b * hsbColor.s / 255f;
                    float min = hsbColor.b - dif;

                    // Example: h 85 is 120°, which falls in the third sector; with s and b at 255
                    // that gives min 0, max 255 and pure green.
                    float h = hsbColor.h * 360f / 255f;

                    if (h < 60f)
                    {
                        r = max;
                        g = h * dif / 60f + min;
                        b = min;
                    }
                    else if (h < 120f)
                    {
                        r = -(h - 120f) * dif / 60f + min;
                        g = max;
                        b = min;
                    }
                    else if (h < 180f)
                    {
                        r = min;
                        g = max;
                        b = (h - 120f) * dif / 60f + min;
                    }
                    else if (h < 240f)
                    {
                        r = min;
                        g = -(h - 240f) * dif / 60f + min;
                        b = max;
                    }
                    else if (h < 300f)
                    {
                        r = (h - 240f) * dif / 60f + min;
                        g = min;
                        b = max;
                    }
                    else if (h <= 360f)
                    {
                        r = max;
                        g = min;
                        b = -(h - 360f) * dif / 60 + min;
                    }
                    else
                    {
                        r = 0;
                        g = 0;
                        b = 0;
                    }
                }

                // Channels are clamped to 0–255 and rounded to nearest, unlike the truncating HSL
                // methods.
                return Color.FromArgb
                    (
                        (int)Math.Round(Math.Min(Math.Max(r, 0), 255)),
                        (int)Math.Round(Math.Min(Math.Max(g, 0), 255)),
                        (int)Math.Round(Math.Min(Math.Max(b, 0), 255))
                    );
            }

            /// <summary>
            /// RGB to HSB on the same 0–255 scales.
            /// </summary>
            public static HSBColor FromColor(Color color)
            {
                HSBColor ret = new HSBColor(0f, 0f, 0f);

                float r = color.R;
                float g = color.G;
                float b = color.B;

                float max = Math.Max(r, Math.Max(g, b));

                // Black returns all zeros at once, because saturation would otherwise divide by a
                // zero maximum.
                if (max <= 0)

                    return ret;

                float min = Math.Min(r, Math.Min(g, b));
                float dif = max - min;

                // Hue follows the largest channel: green 120°, blue 240°, and red 0° or 360°
                // depending on whether blue exceeds green, so the red sector stays positive. Ties
                // favour green, then blue. Example: (0, 0, 255) gives 240°, stored as 240·255/360
                // = 170.
                if (max > min)
                {
                    if (g == max)
                        ret.h = (b - r) / dif * 60f + 120f;
                    else if (b == max)
                        ret.h = (r - g) / dif * 60f + 240f;
                    else if (b > g)
                        ret.h = (g - b) / dif * 60f + 360f;
                    else
                        ret.h = (g - b) / dif * 60f;

                    if (ret.h < 0)
                        ret.h = ret.h + 360f;
                }
                else
                    ret.h = 0;

                ret.h *= 255f / 360f;
                // Saturation is the spread relative to the maximum, scaled to 0–255; brightness is
                // the maximum channel itself.
                ret.s = (dif / max) * 255f;
                ret.b = max;

                return ret;
            }
        }

        /// <summary>
        /// Makes new 32bpp ARGB bitmaps by proportional scaling. The source is never modified, and
        /// the caller owns the returned bitmap.
        /// </summary>
        public class ImageResizing
        {
            /// <summary>
            /// Makes an independent 32bpp ARGB copy at the original size by redrawing it.
            /// GetImageFromHIcon and DrawIconToBitmap rely on this so their temporary Bitmap32 can be
            /// disposed afterwards.
            /// </summary>
            public static Bitmap DuplicateImage(Bitmap Image)
            {
                return ResizeImage(Image, 1.0);
            }

            /// <summary>
            /// Both sides are multiplied by Factor and truncated: 33 × 20 at 0.5 becomes 16 × 10. A
            /// factor that truncates a side to 0 makes the Bitmap constructor throw. Null input
            /// returns null.
            /// </summary>
            public static Bitmap ResizeImage(Bitmap Image, double Factor)
            {
                if (Image == null)
                    return null;
                int w = (int)(Image.Width * Factor);
                int h = (int)(Image.Height * Factor);

                Bitmap ret = new Bitmap(w, h, PixelFormat.Format32bppArgb);

                Graphics g = Graphics.FromImage(ret);
                // High-quality interpolation is used whether shrinking or enlarging; the source
                // rectangle covers the whole image in pixels.
                g.InterpolationMode = InterpolationMode.High;
                g.DrawImage(Image,
                    new Rectangle(0, 0, w, h),
                    new Rectangle(0, 0, Image.Width, Image.Height),
                    GraphicsUnit.Pixel);
                g.Dispose();

                return ret;
            }

            /// <summary>
            /// Scales so the longer side equals LongestSide; a square is measured by its height.
            /// Example: 200 × 100 with 50 gives factor 0.25 and a 50 × 25 result.
            /// </summary>
            public static Bitmap ResizeImage_LongestEdge(Bitmap Image, int LongestSide)
            {
                if (Image == null)
                    return null;
                Bitmap ret = Image;

                if (Image.Width > Image.Height)
                    ret = ResizeImage(ret, (double)LongestSide / (double)Image.Width);
                else
                    ret = ResizeImage(ret, (double)LongestSide / (double)Image.Height);

                return ret;
            }


            /// <summary>
            /// Scales both sides by HeightNew / height to keep the aspect ratio, so 100 × 40 taken
            /// to height 20 gives 50 × 20.
            /// </summary>
            public static Bitmap ResizeImage_Height(Bitmap Image, int HeightNew)
            {
                if (Image == null)
                    return null;
                return ResizeImage(Image, (double)HeightNew / (double)Image.Height);
            }
        }

        /// <summary>
        /// Icon-handle conversion, rounded outline paths and GDI+ colour matrices.
        /// </summary>
        public class GraphicsHelp
        {
            #region Icos To Bitmaps

            /// <summary>
            /// Error Proof icon reader that keeps transparency
            /// </summary>
            /// <param name="Icon"></param>
            /// <returns></returns>
            public static Bitmap GetImageFromHIcon(IntPtr Icon)
            {
                // Null is returned only for a zero handle or when an exception escapes before a
                // bitmap exists. Every other failure falls back to Bitmap.FromHicon.
                Bitmap ret = null;

                try
                {
                    if (Icon == IntPtr.Zero)
                        return null;

                    //To get the correct transparency with the icon we cant just draw it onto a bitmap.
                    //Instead we must use the API to directly access it and correctly retreive image data.

                    Size SZ = Win32.GetIconSize(Icon);
                    // Icons whose size reads as zero, or whose sides exceed 512, skip the
                    // alpha-preserving path and go to Bitmap.FromHicon.
                    if (SZ.Width == 0 || SZ.Height == 0)
                        return Bitmap.FromHicon(Icon);

                    //If larger than this (If has PNG data) we don't need this, this is for legacy files
                    if (SZ.Width > 512 || SZ.Height > 512)
                        return Bitmap.FromHicon(Icon);

                    // GetIconInfo hands back the icon's mask and colour bitmaps for the caller to
                    // delete. This method deletes both further down, whichever branch runs.
                    Win32.ICONINFO iconInfo = new Win32.ICONINFO();
                    iconInfo.hbmMask = IntPtr.Zero;
                    iconInfo.hbmColor = IntPtr.Zero;
                    if(!Win32.GetIconInfo(Icon, out iconInfo))
                        return Bitmap.FromHicon(Icon);

                    // The colour bitmap is described as a DIB section so its size and row width
                    // can be checked. An icon without a colour bitmap leaves ds zeroed, which
                    // fails the test below.
                    Win32.DIBSECTION ds = new Win32.DIBSECTION();
                    if (iconInfo.hbmColor != IntPtr.Zero)
                        Win32.GetObject(iconInfo.hbmColor, Marshal.SizeOf(ds), out ds);

                    // Only square colour bitmaps narrower than 512 with four bytes per pixel, i.e.
                    // 32 bits with an alpha byte, are alpha-blended. Testing width > 0 first keeps
                    // the division away from zero.
                    if (ds.bmWidth == ds.bmHeight && ds.bmWidth > 0 && ds.bmWidth < 512 && ds.bmWidthBytes / ds.bmWidth == 4)
                    {
                        //Retrieves device context of the entire screen 
                        try
                        {
                            //Uses the GetDc API call passed in a null value.
                            //Used to retrieve the correct device context for a specified window
                            //In this case Desktop.
                            IntPtr ScreenDc = Win32.GetDC(IntPtr.Zero);

                            //Creates a compatible device context by using the handle obtained by using the GetDC
                            IntPtr MemoryDc = Win32.CreateCompatibleDC(ScreenDc);

                            //Builds a DC around a specific Bitmap by passing in the IntPtr handle to the unmanaged
                            //code version of our Bitmap.
                            IntPtr AlphaDc = Win32.SelectObject(MemoryDc, iconInfo.hbmColor);

                            //Create a 32bit bitmap to visually draw the image with.
                            Bitmap32 Display = new Bitmap32(SZ.Width, SZ.Height);

                            //Draws 1 image source bitmap on top of another by using Alpha Blending.
                            Bitmap32.AlphaBlend(Display.GetHdc(), 0, 0, SZ.Width, SZ.Height, MemoryDc, 0, 0, SZ.Width, SZ.Height, new Bitmap32.BLENDFUNCTION(Bitmap32.AC_SRC_OVER, 0, 255, Bitmap32.AC_SRC_ALPHA));

                            //Unmanaged resources must all be freed up; they do not have normal garbage collection.
                            Display.ReleaseHdc();

                            //Free gdi hbitmap handles
                            Win32.SelectObject(MemoryDc, AlphaDc);
                            // The original object is selected back first because a DC should not
                            // be deleted while still holding the colour bitmap, which is deleted
                            // below.
                            Win32.DeleteDC(MemoryDc);
                            // The screen DC came from GetDC, so it is given back with ReleaseDC
                            // rather than deleted.
                            Win32.ReleaseDC(IntPtr.Zero, ScreenDc);

                            //Return C#/.net version of a Bitmap with proper transparency info.
                            ret = ImageResizing.DuplicateImage(Display.Bitmap);
                            // The Bitmap32 is disposed only after DuplicateImage has copied its
                            // pixels out.
                            Display.Dispose();
                            
                        }
                        catch { }
                    }

                    // Both bitmaps are deleted even when the blend threw, because the inner catch
                    // swallows the exception.
                    if (iconInfo.hbmMask != IntPtr.Zero)
                        Win32.DeleteObject(iconInfo.hbmMask);
                    if (iconInfo.hbmColor != IntPtr.Zero)
                        Win32.DeleteObject(iconInfo.hbmColor);

                    // Any failure of the blend path leaves ret null, and the framework conversion
                    // is used instead.
                    if (ret == null)
                        ret = Bitmap.FromHicon(Icon);
                }
                catch { }

                return ret;
            }

            /// <summary>
            /// Converts a HIcon into a PNG class with Alpha Support
            /// </summary>
            /// <param name="Icon"></param>
            /// <returns></returns>
            public static Bitmap DrawIconToBitmap(IntPtr Icon)
            {
                // Renders the icon with DrawIconEx and DI_NORMAL (image plus mask) into a fresh
                // 32-bit Bitmap32 and returns a copy. A zero handle, a zero size or sides over 512
                // return null, with no fallback.
                if (Icon == IntPtr.Zero)
                    return null;

                Size SZ = Win32.GetIconSize(Icon);
                if (SZ.Width == 0 || SZ.Height == 0)
                    return null;

                if (SZ.Width > 512 || SZ.Height > 512)
                    return null;

                Bitmap32 Display = new Bitmap32(SZ.Width, SZ.Height);
                Win32.DrawIconEx(Display.GetHdc(), 0, 0, Icon, SZ.Width, SZ.Height, 0, IntPtr.Zero, Win32.DI_NORMAL);
                Display.ReleaseHdc();

                // The copy is taken after ReleaseHdc has ended GDI drawing; the Bitmap32 is then
                // disposed while the returned copy lives on.
                Bitmap ReturnImage = ImageResizing.DuplicateImage(Display.Bitmap);
                Display.Dispose();
                return ReturnImage;
            }

            #endregion

            #region Path Creation

            /// <summary>
            /// Rounds all four corners with the same radius.
            /// </summary>
            public static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int cornerRadius)
            {
                return CreateRoundedRectanglePath(rect, cornerRadius, true, true);
            }

            /// <summary>
            /// Traces a closed outline clockwise from the top-left. RoundTop and RoundBottom choose
            /// whether the top pair or bottom pair of corners gets arcs; a false flag sets that
            /// pair's radius to 0, so the edges meet in square corners.
            /// </summary>
            public static GraphicsPath CreateRoundedRectanglePath(Rectangle rect, int cornerRadius, bool RoundTop, bool RoundBottom)
            {
                int TopRadius = cornerRadius;
                int BottomRadius = cornerRadius;
                if (!RoundTop)
                    TopRadius = 0;
                if (!RoundBottom)
                    BottomRadius = 0;

                // Shrinks the rectangle by one so the right and bottom edges lie on the last pixel
                // inside it rather than one past it. Rectangle is a struct, so the caller's value
                // is not changed.
                rect.Width -= 1;
                rect.Height -= 1;

                // for loss of precision in next statement
                GraphicsPath roundedRect = new GraphicsPath();

                // Each arc's bounding box is a 2·radius square; this one sweeps 90° starting at
                // 180°. Example: rect 0,0,100,50 with radius 5 becomes 99 × 49, and this arc sits
                // in the box 0,0,10,10.
                if (TopRadius > 0)
                    roundedRect.AddArc(rect.X, rect.Y, TopRadius * 2, TopRadius * 2, 180, 90);

                roundedRect.AddLine(rect.X + TopRadius, rect.Y, rect.X + rect.Width - TopRadius * 2, rect.Y);

                if (TopRadius > 0)
                    roundedRect.AddArc(rect.X + rect.Width - TopRadius * 2, rect.Y, TopRadius * 2, TopRadius * 2, 270, 90);
                // The right edge starts below the top-right arc, using the top radius, and ends
                // above the bottom-right arc, using the bottom radius.
                roundedRect.AddLine(rect.X + rect.Width, rect.Y + TopRadius * 2, rect.X + rect.Width, rect.Y + rect.Height - BottomRadius * 2);
                if (BottomRadius > 0)
                    roundedRect.AddArc(rect.X + rect.Width - BottomRadius * 2, rect.Y + rect.Height - BottomRadius * 2, BottomRadius * 2, BottomRadius * 2, 0, 90);
                roundedRect.AddLine(rect.X + rect.Width - BottomRadius * 2, rect.Y + rect.Height, rect.X + BottomRadius * 2, rect.Y + rect.Height);
                if (BottomRadius > 0)
                    roundedRect.AddArc(rect.X, rect.Y + rect.Height - BottomRadius * 2, BottomRadius * 2, BottomRadius * 2, 90, 90);
                roundedRect.AddLine(rect.X, rect.Y + rect.Height - BottomRadius * 2, rect.X, rect.Y + TopRadius * 2);
                // Joins the last line back to the start so the path can be filled as well as
                // outlined.
                roundedRect.CloseFigure();

                rect.Width += 1;
                rect.Height += 1;

                return roundedRect;
            }
            #endregion

            #region Color Matrixes
            /// <summary>
            /// Returns attributes that scale each bitmap pixel's alpha by alpha/255; 128 gives
            /// about 0.502. For 255 it returns null, so callers must accept null. Values are not
            /// clamped.
            /// </summary>
            public static ImageAttributes GetAlphaMatrix(int alpha)
            {
                ImageAttributes ia = null;
                if (alpha != 255)
                {
                    ia = new ImageAttributes();
                    ColorMatrix colMx;
                    // Identity matrix apart from the alpha diagonal. GDI+ treats colours as row
                    // vectors, so the fourth row scales only alpha.
                    colMx = new ColorMatrix(new float[][]
                    {
                        new float[] {1, 0, 0, 0, 0},
                        new float[] {0, 1, 0, 0, 0},
                        new float[] {0, 0, 1, 0, 0},
                        new float[] {0, 0, 0, (float)alpha/255f, 0},
                        new float[] {0, 0, 0, 0, 1}
                    });
                    ia.SetColorMatrix(colMx, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                }
                return ia;
            }

            /// <summary>
            /// Returns null when disabled; otherwise attributes that replace R, G and B with the
            /// luminance 0.3R + 0.59G + 0.11B and keep alpha.
            /// </summary>
            public static ImageAttributes GetGrayscaleMatrix(bool Enable)
            {
                // See http://www.codeproject.com/KB/GDI-plus/CsTranspTutorial2.aspx
                if (!Enable)
                    return null;

                ImageAttributes ia = null;
                ia = new ImageAttributes();
                ColorMatrix colMx;
                // Each row is an input channel feeding all three outputs with the same weight,
                // which yields a gray. The weights sum to 1, so white stays white.
                colMx = new ColorMatrix(new float[][]
                {
                    new float[] {.3f, .3f, .3f, 0, 0},
                    new float[] {.59f, .59f, .59f, 0, 0},
                    new float[] {.11f, .11f, .11f, 0, 0},
                    new float[] {0, 0, 0, 1, 0},
                    new float[] {0, 0, 0, 0, 1}
                });
                ia.SetColorMatrix(colMx, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                return ia;
            }

            #endregion
        }
    }
}
