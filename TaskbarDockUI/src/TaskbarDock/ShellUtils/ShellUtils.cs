/*
 * Loads shell icons as 32-bit bitmaps through native helpers and shows a file's shell context
 * menu. Both icon loaders hold one shared lock, because the requested size is set as native state
 * just before each load. Each load fills a native DIB. The result is wrapped as a Bitmap over that
 * memory, copied into a Bitmap that owns its own pixels, and then the DIB is freed. Any failure
 * yields null.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using RenvaVex.Common;

namespace TaskbarDock.ShellUtils
{
    // General utility class.
    public static class ShellUtils
    {
        /// <summary>
        /// Serializes ShellGraphics_SetImageSize with the load that follows it, so two threads
        /// cannot mix up icon sizes.
        /// </summary>
        static object OneLoadAtATime = new object();

        #region File Icon

        public static Bitmap LoadIconFromFile(string Path, int Index, int IconSize)
        {
            lock (OneLoadAtATime)
            {
                // The size is set before the path check, so it changes even when the call returns
                // null.
                NativeMethods.ShellGraphics_SetImageSize(IconSize);
                // An empty or missing path gives null without calling native code.
                if (Path == "" || !File.Exists(Path))
                    return null;

                Bitmap Result = null;
                try
                {
                    int Width = 0;
                    int Height = 0;
                    IntPtr ScanData = IntPtr.Zero;
                    IntPtr DIBSection = IntPtr.Zero;
                    NativeMethods.ShellGraphics_LoadIconFromFile(Path, Index, ref DIBSection, ref ScanData, ref Width, ref Height);
                    // The copy must be made before FreeDIB, because the wrapped bitmap only points
                    // into the DIB's memory.
                    using (Bitmap DIBBitmap = GraphicHelpers.BitmapFromDIB32(Width, Height, ScanData))
                        Result = GraphicHelpers.CopyBitmap(DIBBitmap);
                    if (DIBSection != IntPtr.Zero)
                        NativeMethods.FreeDIB(ref DIBSection);
                }
                catch (Exception) { }
                return Result;
            }
        }

        public static Bitmap LoadIconOfFile(string Path, IntPtr Pidl, int IconSize)
        {
            lock (OneLoadAtATime)
            {
                NativeMethods.ShellGraphics_SetImageSize(IconSize);
                // Null only when both are missing; either a path or a PIDL alone is enough for the
                // native call.
                if (Path == "" && Pidl == IntPtr.Zero)
                    return null;

                Bitmap Result = null;
                try
                {
                    int Width = 0;
                    int Height = 0;
                    IntPtr ScanData = IntPtr.Zero;
                    IntPtr DIBSection = IntPtr.Zero;
                    NativeMethods.ShellGraphics_LoadIconOfFile(Path, Pidl, ref DIBSection, ref ScanData, ref Width, ref Height);
                    using (Bitmap DIBBitmap = GraphicHelpers.BitmapFromDIB32(Width, Height, ScanData))
                        Result = GraphicHelpers.CopyBitmap(DIBBitmap);
                    if (DIBSection != IntPtr.Zero)
                        NativeMethods.FreeDIB(ref DIBSection);
                }
                catch (Exception) { }
                return Result;
            }
        }

        internal static class GraphicHelpers
        {

            public static Bitmap BitmapFromDIB32(int width, int height, IntPtr Scan0)
            {
                // Create bitmap from scan
                if (Scan0 == IntPtr.Zero)
                    return null;
                // The negative stride walks rows backward from Scan0. The pixels are read as
                // premultiplied ARGB, and this Bitmap does not own them.
                Bitmap Wrapped = new Bitmap(width, height, -(4 * width), PixelFormat.Format32bppPArgb, Scan0);
                // A zero-sized result is disposed and reported as null, so callers only check for
                // null.
                if (Wrapped != null && (Wrapped.Width == 0 || Wrapped.Height == 0))
                {
                    Wrapped.Dispose();
                    Wrapped = null;
                    return null;
                }
                return Wrapped;
            }

            // Copies a Bitmap.
            public static Bitmap CopyBitmap(Bitmap Bitmap)
            {
                if (Bitmap == null)
                    return null;
                if (Bitmap.Width == 0 || Bitmap.Height == 0)
                    return null;
                // The copy is a plain (non-premultiplied) ARGB bitmap with its own memory, so it
                // stays valid after the source memory is freed.
                Bitmap Copy = new Bitmap(Bitmap.Width, Bitmap.Height, PixelFormat.Format32bppArgb);
                Graphics CopyGraphics = Graphics.FromImage(Copy);
                CopyGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
                CopyGraphics.DrawImage(Bitmap, new Rectangle(0, 0, Bitmap.Width, Bitmap.Height), 0, 0, Bitmap.Width, Bitmap.Height, GraphicsUnit.Pixel);
                CopyGraphics.Dispose();
                return Copy;
            }
        }
        #endregion

        public static void DoShellContextMenu(string Filename, IntPtr Parent, Point Offset, uint Params)
        {
            // Converts the System.Drawing point into the native helper's point type before the
            // call.
            NativeMethods.DoShellContextMenu(Filename, Parent, new RenvaVex.Common.Win32.Point(Offset), Params);
        }

    }

}
