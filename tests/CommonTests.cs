using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using RenvaVex.Common;
using Xunit;

public class CommonTests
{
    [DllImport("libc")] private static extern IntPtr mmap(IntPtr Address, UIntPtr Length, int Protection, int Flags, int File, IntPtr Offset);
    [DllImport("libc")] private static extern int munmap(IntPtr Address, UIntPtr Length);

    [Fact]
    public void ABitmapOverDibMemoryAbove4GiBShowsThatMemoryInEitherRowOrder()
    {
        // Zeroed memory above 4 GiB, and at its address's low 32 bits, where a cut address leads.
        IntPtr Bits = (IntPtr)0x123465430000, Low = (IntPtr)0x65430000;
        UIntPtr Size = (UIntPtr)(256 * 256 * 4);
        // Read/write, private, anonymous, fixed where nothing is mapped yet.
        IntPtr[] Mapped = { mmap(Bits, Size, 3, 0x100022, -1, IntPtr.Zero), mmap(Low, Size, 3, 0x100022, -1, IntPtr.Zero) };
        try
        {
            Assert.Equal(new[] { Bits, Low }, Mapped);
            // The first row in memory is the top row top-down and the bottom row bottom-up.
            Marshal.WriteInt32(Bits, unchecked((int)0xFF112233));
            foreach (int Height in new[] { -256, 256 })
                foreach (var Bitmap in new[] { Bitmap32.CreateBitmapFromBits(256, Height, Bits), Bitmap32.CreateBitmapFromBits_Premultiplied(256, Height, Bits) })
                    using (Bitmap)
                        Assert.Equal(unchecked((int)0xFF112233), Bitmap.GetPixel(0, Height < 0 ? 0 : 255).ToArgb());
        }
        finally
        {
            foreach (IntPtr Address in Mapped) munmap(Address, Size);
        }
    }

    [Fact]
    public void AThreadTimerTicksOnABackgroundThreadSoItKeepsNoClosingProcessAlive()
    {
        using (var Timer = new ThreadBasedTimer { Interval = 10 })
        {
            bool? Background = null;
            Timer.Tick += (s, e) => Background = Thread.CurrentThread.IsBackground;
            Timer.Start();
            Assert.True(StandInTaskbar.WaitFor(() => Background != null));
            Assert.True(Background);
        }
    }

    [Fact]
    public void TheRegionOfABitmapCoversEachRowsOpaqueRunToItsLastPixel()
    {
        using (var Image = new Bitmap(6, 2, PixelFormat.Format32bppArgb))
        {
            // Row 0 opaque at x 1 to 3, row 1 at x 4 alone.
            for (int x = 1; x <= 3; x++) Image.SetPixel(x, 0, Color.Black);
            Image.SetPixel(4, 1, Color.Black);
            Region Region = GraphicsUtils.Algorithms.BitmapToRegion(Image);
            Assert.True(Region.IsVisible(1, 0) && Region.IsVisible(3, 0) && Region.IsVisible(4, 1));
            Assert.False(Region.IsVisible(0, 0) || Region.IsVisible(4, 0) || Region.IsVisible(3, 1) || Region.IsVisible(5, 1));
        }
    }

    [Fact]
    public void AGradientColorizeGivesDarkPixelsTheDarkColourAndLightOnesTheLight()
    {
        using (var Image = new Bitmap(2, 1, PixelFormat.Format32bppArgb))
        {
            Image.SetPixel(0, 0, Color.Black);
            Image.SetPixel(1, 0, Color.White);
            Image.ColorizeViaGadient(Color.FromArgb(255, 0, 0), Color.FromArgb(0, 0, 255));
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Image.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), Image.GetPixel(1, 0).ToArgb());
        }
    }
}
