/*
 * Owns a 32-bit top-level GDI DIB section together with a GDI+ Bitmap that reads and writes the
 * same pixel memory. Code can draw into it through either API and alpha-blend it onto another
 * device context. GetHdc lazily creates one memory DC with the DIB selected and reuses it.
 * ReleaseHdc and Dispose restore and delete it, and the screen DC is handled the same way. Dispose
 * frees the Bitmap before the DIB, because the Bitmap only points into the DIB's memory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RenvaVex.Common;

namespace RenvaVex.Common
{
    public class Bitmap32 : IDisposable
    {

        #region User32&GDI32

        /// <summary>
        /// BlendOp value for BLENDFUNCTION, meaning the source is drawn over the destination.
        /// </summary>
        public const int AC_SRC_OVER = 0x00;

        /// <summary>
        /// AlphaFormat flag telling AlphaBlend to use each pixel's own alpha, which it expects to
        /// be premultiplied.
        /// </summary>
        public const int AC_SRC_ALPHA = 0x01;

        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr CreateDIBSection(
            IntPtr hdc,
            [In] BITMAPINFO pbmi,
            uint iUsage,
            out IntPtr ppvBits,
            IntPtr hSection,
            uint dwOffset
        );

        [DllImport("gdi32")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern bool DeleteDC(
            IntPtr hdc
        );

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr GetDC(
            IntPtr hWnd
        );

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern IntPtr GetWindowDC(
            IntPtr hWnd
        );
        
        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern int ReleaseDC(
            IntPtr hWnd,
            IntPtr hDC
        );

        [DllImport("gdi32.dll", ExactSpelling = true)]
        public static extern IntPtr CreateCompatibleDC(
            IntPtr hDC
        );

        [DllImport("gdi32.dll", EntryPoint = "GdiAlphaBlend")]
        public static extern bool AlphaBlend(
            IntPtr hdcDest,
            int nXOriginDest,
            int nYOriginDest,
            int nWidthDest,
            int nHeightDest,
            IntPtr hdcSrc,
            int nXOriginSrc,
            int nYOriginSrc,
            int nWidthSrc,
            int nHeightSrc,
            BLENDFUNCTION blendFunction
        );
        #endregion

        #region BITMAPINFOHEADER and BITMAPINFO definition

        [StructLayout(LayoutKind.Sequential)]
        public class BITMAPINFO
        {

            public uint biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
            /// <summary>
            /// Marshal.SizeOf counts this extra field, which gives 44 bytes, while the header
            /// itself is 40; CreateDIB32 therefore writes 40 into biSize.
            /// </summary>
            public int colors; // bmiColors should be followed by the array of RGBQUAD values, using other definition when allocating memory.
        };

        #endregion

        public Bitmap Bitmap {
            get 
            { 
                return _Bitmap; 
            } 
            private set 
            { 
                _Bitmap = value; 
            } 
        }

        public IntPtr Hbm {
            get 
            { 
                return _Hbm; 
            } 
            private set 
            { 
                _Hbm = value; 
            } 
        }

        public IntPtr Bits { 
            get 
            { 
                return _Bits; 
            } 
            private set { 
                _Bits = value; 
            } 
        }

        Bitmap _Bitmap = null;
        IntPtr _Hbm = IntPtr.Zero;
        IntPtr _Bits = IntPtr.Zero;

        /// <summary>
        /// Counts GetHdc calls, but ReleaseHdc deletes the DC whatever the count.
        /// </summary>
        int HDCUseCount = 0;
        IntPtr MemDCLast = IntPtr.Zero;
        IntPtr MemDCOldBitmap = IntPtr.Zero;

        int ScreenHDCUseCount = 0;
        IntPtr ScreenDCLast = IntPtr.Zero;

        #region Constructor/Destructor
        /// <summary>
        /// Lets the native DIB and DCs be released even when Dispose is never called.
        /// </summary>
        ~Bitmap32()
        {
            Dispose();
        }

        public Bitmap32(int Width, int Height)
        {
            //Creates a 32-bit DIBSection, and stores a reference to the memory so we can copy to it.
            _Hbm = CreateDIB32(Width,Height,out _Bits);
            // If the DIB could not be created, no Bitmap is made and Width and Height read 0.
            if (_Hbm != IntPtr.Zero)
                _Bitmap = CreateBitmapFromBits(Width, Height, _Bits);

        }

        public Bitmap32(int Width, int Height, bool Premultiplied)
        {
            //Creates a 32-bit DIBSection, and stores a reference to the memory so we can copy to it.
            _Hbm = CreateDIB32(Width, Height, out _Bits);
            if (_Hbm != IntPtr.Zero)
            {
                if (Premultiplied)
                    _Bitmap = CreateBitmapFromBits_Premultiplied(Width, Height, _Bits);
                else 
                    _Bitmap = CreateBitmapFromBits(Width, Height, _Bits);
            }
        }

        /// <summary>
        /// The pixel format is ignored; the result is the same as the two-argument constructor.
        /// </summary>
        public Bitmap32(int Width, int Height, System.Drawing.Imaging.PixelFormat PixelFormatToIgnore)
            : this(Width,Height)
        {

        }

        #endregion Constructor/Destructor

        #region Properties

        public int Width { get { if (Bitmap == null) return 0; else return Bitmap.Width; } }
        public int Height { get { if (Bitmap == null) return 0; else return Bitmap.Height; } }
        public Size Size { get { if (Bitmap == null) return new Size(0, 0); else return Bitmap.Size; } }
        /// <summary>
        /// Returns the wrapped Bitmap itself, which shares this object's memory and is disposed
        /// with it.
        /// </summary>
        public static explicit operator Bitmap(Bitmap32 x)
        {
            return x._Bitmap;
        }

        #endregion Properties

        #region Static helpers

        public static IntPtr CreateDIB32(int Width, int Height)
        {
            IntPtr Bits = IntPtr.Zero;
            return CreateDIB32(Width, Height, out Bits);
        }

        public static IntPtr CreateDIB32(int Width, int Height, out IntPtr Bits)
        {
            IntPtr hdc = GetWindowDC(IntPtr.Zero);

            BITMAPINFO Info = new BITMAPINFO();
            // A positive biHeight makes a bottom-up DIB, so the first row in memory is the bottom
            // image row.
            Info.biSize = (uint)Marshal.SizeOf(Info);
            Info.biSize = 40; // don't know why the above is incorrect
            Info.biWidth = Width;
            Info.biHeight = Height;
            Info.biPlanes = 1;
            Info.biBitCount = 32;
            Info.biXPelsPerMeter = 10000;
            Info.biYPelsPerMeter = 10000;
            Info.biCompression = 0; // BI_RGB
            Info.biClrUsed = 0;
            Info.biClrImportant = 0;

            // Usage 0 means the color table holds RGB values. Bits receives the pixel memory,
            // which belongs to the returned handle and is freed with DeleteObject.
            IntPtr ptr = CreateDIBSection(hdc, Info, 0, out Bits, IntPtr.Zero, 0);
            int lastError = Marshal.GetLastWin32Error();

            ReleaseDC(IntPtr.Zero, hdc);
            return ptr;
        }

        public static Bitmap CreateBitmapFromBits(int Width, int Height, IntPtr Bits)
        {
            // A negative height means top-down rows, so the Bitmap starts at Bits and steps
            // forward by 4 * Width.
            if (Height < 0)
                return new Bitmap(Width, Math.Abs(Height), 4 * (Width), PixelFormat.Format32bppArgb, Bits);
            // For bottom-up rows the Bitmap starts at the last row in memory, which is the top
            // image row, and steps backward. For example, a 10x5 image starts 10*5*4 - 10*4 = 160
            // bytes past Bits, with stride -40.
            return new Bitmap(Width, Height, -(4 * (Width)), PixelFormat.Format32bppArgb, (IntPtr)((Int64)Bits + Width * Height * 4 - Width * 4));
        }

        public static Bitmap CreateBitmapFromBits_Premultiplied(int Width, int Height, IntPtr Bits)
        {
            if (Height < 0)
                return new Bitmap(Width, Math.Abs(Height), 4 * (Width), PixelFormat.Format32bppPArgb, Bits);
            return new Bitmap(Width, Height, -(4 * (Width)), PixelFormat.Format32bppPArgb, (IntPtr)((Int64)Bits + Width * Height * 4 - Width * 4));
        }

        #endregion Static helpers

        #region DCs

        public IntPtr GetHdc()
        {
            // No DIB means there is nothing to select, so the method returns zero without counting
            // the call.
            if (_Hbm == IntPtr.Zero)
                return IntPtr.Zero;
            HDCUseCount++;
            if (MemDCLast != IntPtr.Zero)
                return MemDCLast;

            //Create a DC for this bitmap and select the bitmap object.
            IntPtr hdcScreen = GetDC(IntPtr.Zero);

            MemDCLast = CreateCompatibleDC(hdcScreen);
            // The previous object is kept so it can be selected back before the DC is deleted.
            MemDCOldBitmap = SelectObject(MemDCLast, _Hbm);
            ReleaseDC(IntPtr.Zero, hdcScreen);
            return MemDCLast;
        }

        public void ReleaseHdc()
        {
            //When we are done with the bitmap.
            HDCUseCount--;
            if (HDCUseCount < 0)
                HDCUseCount = 0;
            if (MemDCLast != IntPtr.Zero)
            {
                // The original object is restored before DeleteDC, so the DIB is no longer
                // selected into a DC that is about to be destroyed.
                SelectObject(MemDCLast, MemDCOldBitmap);
                DeleteDC(MemDCLast);
                MemDCLast = IntPtr.Zero;
                MemDCOldBitmap = IntPtr.Zero;
            }
        }

        public IntPtr GetScreenHdc()
        {
            ScreenHDCUseCount++;
            if (ScreenDCLast != IntPtr.Zero)
                return ScreenDCLast;
            ScreenDCLast = GetDC(IntPtr.Zero);
            return ScreenDCLast;
        }

        public void ReleaseScreenHdc()
        {
            ScreenHDCUseCount--;
            if (ScreenHDCUseCount < 0)
                ScreenHDCUseCount = 0;
            if (ScreenDCLast != IntPtr.Zero)
            {
                ReleaseDC(IntPtr.Zero, ScreenDCLast);
                ScreenDCLast = IntPtr.Zero;
            }
        }
        #endregion DCs

        #region AlphaBlend

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            byte BlendOp;
            byte BlendFlags;
            byte SourceConstantAlpha;
            byte AlphaFormat;

            public BLENDFUNCTION(byte op, byte flags, byte alpha, byte format)
            {
                BlendOp = op;
                BlendFlags = flags;
                SourceConstantAlpha = alpha;
                AlphaFormat = format;
            }
        }

        public void BlendTo(IntPtr hdc, int x, int y, double alpha)
        {
            // The fraction becomes a byte-range constant alpha. For example, 0.5 gives
            // Math.Round(127.5) = 128, because ties round to even.
            int intAlpha = (int)Math.Round(255 * alpha);
            BlendTo(hdc, x, y, Width, Height, 0, 0, Width, Height, intAlpha);
        }

        public void BlendTo(IntPtr hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, int a)
        {
            // The source DC comes from GetHdc and stays cached until ReleaseHdc or Dispose. The
            // constant alpha is clamped to 0..255 and multiplies each pixel's own alpha.
            AlphaBlend(hdc, x, y, cx, cy, GetHdc(), xSrc, ySrc, cxSrc, cySrc, new BLENDFUNCTION(AC_SRC_OVER,0x00,(byte)Math.Max(0,Math.Min(a,255)),AC_SRC_ALPHA));

        }

        public void BlendTo(IntPtr hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, double alpha)
        {
            int intAlpha = (int)Math.Round(255 * alpha);
            //Assumes destination hdc has 32-bit color
            AlphaBlend(hdc, x, y, cx, cy, GetHdc(), xSrc, ySrc, cxSrc, cySrc, new BLENDFUNCTION(AC_SRC_OVER, 0x00, (byte)Math.Max(0, Math.Min(intAlpha, 255)), AC_SRC_ALPHA));
            
        }

        #endregion AlphaBlend

        #region Dispose
        public void Dispose()
        {
            // The counts are zeroed first, so a single release call tears down each DC whatever
            // the number of open uses.
            HDCUseCount = 0;
            ReleaseHdc();

            ScreenHDCUseCount = 0;
            ReleaseScreenHdc();

            // The Bitmap must go before DeleteObject, because its pixels live in the DIB.
            if (_Bitmap != null)
                _Bitmap.Dispose();
            _Bitmap = null;

            if (_Hbm != IntPtr.Zero)
                DeleteObject(_Hbm);
            _Hbm = IntPtr.Zero;

            _Bits = IntPtr.Zero;
        }
        #endregion Dispose
    }
}
