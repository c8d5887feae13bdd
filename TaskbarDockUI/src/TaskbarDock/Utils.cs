/*
 * Static helpers for a WPF program that also uses Windows Forms and Win32 calls. They cover DPI
 * scaling of numbers, shapes and element trees; case-insensitive list reordering and comparison;
 * OS and process checks; a single-instance mutex; MD5 hex digests; bitmap conversion between GDI+
 * and WPF; and localized shortcut names read from desktop.ini. Every DPI member funnels through
 * CounteractDPIScale, which reads the screen DPI on first use and keeps the factor for the rest of
 * the process. The scale factor, the test-machine flag and the single-instance result are all
 * cached in static fields, so they stay fixed after their first computation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.IO;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using TaskbarDockUI;
using System.Text;
namespace TaskbarDock
{

    public static class Utils
    {
        /// <summary>
        /// Win32 GetDeviceCaps indexes for the horizontal and vertical logical DPI of a device
        /// context.
        /// </summary>
        public const int LOGPIXELSX = 88;
        public const int LOGPIXELSY = 90;
        [System.Runtime.InteropServices.DllImportAttribute("gdi32.dll")]
        public static extern int GetDeviceCaps(System.IntPtr hDc,
           int nIndex);

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll")]
        public static extern System.IntPtr GetDC(System.IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int ReleaseDC(System.IntPtr hWnd, System.IntPtr hDc);

        [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.None)]
        static extern void SetCurrentProcessExplicitAppUserModelID([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string AppID);

        [System.Runtime.InteropServices.DllImport("userenv.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int GetDefaultUserProfileDirectory(System.Text.StringBuilder lpProfileDir, ref int lpcchSize);

        /// <summary>
        /// Boxed double used as a lazy cache; null means the scale has not been computed yet.
        /// </summary>
        private static object _CounteractDPI = null;
        /// <summary>
        /// Factor that turns a size meant for 96 DPI into the matching size on this screen. For
        /// example, at 144 DPI it is 96 / 144 ≈ 0.667.
        /// </summary>
        public static double CounteractDPIScale
        {
            get
            {
                if (_CounteractDPI != null)
                  return (double)_CounteractDPI;

                const int LOGPIXELSX = 88;
                const int LOGPIXELSY = 90;
                // The device context of the whole screen (window handle zero) is used, and it is
                // released right after the two reads.
                System.IntPtr hdc = GetDC(System.IntPtr.Zero);
                if (hdc != System.IntPtr.Zero)
                {
                    double nLogPixelsX = GetDeviceCaps(hdc, LOGPIXELSX);
                    double nLogPixelsY = GetDeviceCaps(hdc, LOGPIXELSY);
                    ReleaseDC(System.IntPtr.Zero, hdc);
                    // Only the horizontal DPI feeds the factor.
                    _CounteractDPI = 96.0 / nLogPixelsX;
                }

                // A null value here means GetDC failed, so the code falls back to no scaling.
                if (_CounteractDPI == null)
                    _CounteractDPI = 1.0;

                // Out-of-range factors fall back to 1.0. If GetDeviceCaps returns 0, then 96 / 0
                // is infinity and falls in the "greater than 10" case; a negative DPI falls in the
                // "less than 0.1" case.
                if ((double)_CounteractDPI < 0.1)
                  _CounteractDPI = 1.0;

                if ((double)_CounteractDPI > 10)
                  _CounteractDPI = 1.0;

                return (double)_CounteractDPI;
            }
        }

        /// <summary>
        /// A new transform is built on every read, with the same factor on both axes.
        /// </summary>
        public static ScaleTransform CounteractDPITransform
        {
            get
            {
                return new ScaleTransform(CounteractDPIScale, CounteractDPIScale);
            }
        }

        public static double CounteractDPI(double Number)
        {
            return Number * CounteractDPIScale;
        }

        public static double CounteractDPIRound(double Number)
        {
            return System.Math.Round(Number * CounteractDPIScale);
        }

        /// <summary>
        /// Inverse of CounteractDPI: at a factor of 0.667, 100 becomes 150.
        /// </summary>
        public static double OvercompensateDPI(double Number)
        {
            return Number / CounteractDPIScale;
        }

        public static double OvercompensateDPIRound(double Number)
        {
            return System.Math.Round(Number / CounteractDPIScale);
        }

        /// <summary>
        /// Each side is rounded separately, so a 0.667 factor turns a margin of 5 into 3.
        /// </summary>
        public static Thickness CounteractDPI(Thickness Padding)
        {
            return new Thickness(CounteractDPIRound(Padding.Left), CounteractDPIRound(Padding.Top), CounteractDPIRound(Padding.Right), CounteractDPIRound(Padding.Bottom));
        }

        /// <summary>
        /// Left, top, width and height are each scaled and rounded on their own. The right and
        /// bottom edges therefore follow from the rounded width and height, not from scaling the
        /// original edges.
        /// </summary>
        public static System.Drawing.Rectangle CounteractDPI(System.Drawing.Rectangle Rect)
        {
            return new System.Drawing.Rectangle((int)CounteractDPIRound(Rect.Left), (int)CounteractDPIRound(Rect.Top), (int)CounteractDPIRound(Rect.Width), (int)CounteractDPIRound(Rect.Height));
        }

        public static Rect CounteractDPI(Rect Rect)
        {
            return new Rect((int)CounteractDPIRound(Rect.Left), (int)CounteractDPIRound(Rect.Top), (int)CounteractDPIRound(Rect.Width), (int)CounteractDPIRound(Rect.Height));
        }

        public static System.Drawing.Point CounteractDPI(System.Drawing.Point Pt)
        {
            return new System.Drawing.Point((int)CounteractDPIRound(Pt.X), (int)CounteractDPIRound(Pt.Y));
        }

        public static Point CounteractDPI(Point Pt)
        {
            return new Point((int)CounteractDPIRound(Pt.X), (int)CounteractDPIRound(Pt.Y));
        }

        public static void CounteractDPI(Window Window)
        {
            CounteractDPI((UIElement)Window);
        }

        /// <summary>
        /// Scales the element in place and walks into child elements. Width, Height and the Canvas
        /// offsets are often NaN (auto or unset); Math.Round keeps NaN, so those stay unset.
        /// </summary>
        public static void CounteractDPI(UIElement Element)
        {
            if (Element is FrameworkElement)
            {
                ((FrameworkElement)Element).Width = CounteractDPIRound(((FrameworkElement)Element).Width);
                ((FrameworkElement)Element).Height = CounteractDPIRound(((FrameworkElement)Element).Height);
                ((FrameworkElement)Element).Margin = Utils.CounteractDPI(((FrameworkElement)Element).Margin);
                Canvas.SetLeft(((FrameworkElement)Element), CounteractDPIRound(Canvas.GetLeft(((FrameworkElement)Element))));
                Canvas.SetTop(((FrameworkElement)Element), CounteractDPIRound(Canvas.GetTop(((FrameworkElement)Element))));
            }

            // Font size is scaled but not rounded.
            if (Element is System.Windows.Controls.Control)
            {
                ((System.Windows.Controls.Control)Element).FontSize = Utils.CounteractDPI(((System.Windows.Controls.Control)Element).FontSize);
            }
			
            // Only Panel children and a Window's Content are visited. Elements inside other
            // containers, such as a Border, are left unscaled.
            if (Element is System.Windows.Controls.Panel)
            {
                foreach (UIElement Child in ((System.Windows.Controls.Panel)Element).Children)
                    Utils.CounteractDPI(Child);
            }

            else if (Element is Window)
                Utils.CounteractDPI((UIElement)((Window)Element).Content);
        }

        /// <summary>
        /// Any exception from the native call is swallowed, so the ID is set only on a best-effort
        /// basis.
        /// </summary>
        public static void SetCurrentProcessAppUserModelID(string AppID)
        {
            try
            {
                SetCurrentProcessExplicitAppUserModelID(AppID);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Folder that holds the running executable, as reported by Windows Forms.
        /// </summary>
        public static string CurrentFolder
        {
            get
            {
                return new FileInfo(System.Windows.Forms.Application.ExecutablePath).Directory.FullName;
            }
        }

        /// <summary>
        /// Escapes only '+', '/' and '='; every other character, '%' included, passes through
        /// unchanged. Example: "a+b=c/" becomes "a%2Bb%3Dc%2F".
        /// </summary>
        public static string UrlEncode(string Url)
        {
            Url = Url.Replace("+", "%2B");
            Url = Url.Replace("/", "%2F");
            Url = Url.Replace("=", "%3D");
            return Url;
        }

        /// <summary>
        /// Lazily computed flag: true when the lowercased machine name equals one fixed name.
        /// </summary>
        private static object _IsTestPC = null;
        public static bool IsTestPC
        {
            get
            {
                if (_IsTestPC == null)
                    _IsTestPC = System.Environment.MachineName.ToLower() == "devbox01";
                return (bool)_IsTestPC;
            }
        }

        /// <summary>
        /// Reorders List in place. Items named in OrderBy come first, in OrderBy's order, and all
        /// remaining items follow in their original order. Matching compares lowercased ToString
        /// text. Example: List [b, A, c] with OrderBy [a, b] gives [a, b, c].
        /// </summary>
        public static void ReOrderListCaseInsensitive<T>(List<T> List, List<T> OrderBy)
        {
            List<T> SortedList = new List<T>();
            List<T> UnsortedList = new List<T>(List);

            foreach (T OrderItem in OrderBy)
            {
                if (!ListsContainsCaseInsensitive(UnsortedList, OrderItem))
                  continue;

                // The OrderBy instance is stored, not the List's own element, so its casing wins.
                // Removing every case-insensitive match collapses duplicates in List into one
                // entry, and a repeated OrderBy entry finds nothing the second time and is
                // skipped.
                SortedList.Add(OrderItem);
                ListsRemoveCaseInsensitive(UnsortedList, OrderItem);
            }

            foreach (T OrphanedItem in UnsortedList)
                SortedList.Add(OrphanedItem);

            // Clear-and-refill keeps the caller's list instance.
            List.Clear();
            foreach (T Item in SortedList)
                List.Add(Item);
        }

        /// <summary>
        /// Returns false when either the list or the item is null.
        /// </summary>
        public static bool ListsContainsCaseInsensitive<T>(List<T> List, object Item)
        {
            if (List == null || Item == null)
                return false;

            for (int i = 0; i < List.Count; i++)
            {
                if (List[i].ToString().ToLower() == Item.ToString().ToLower())
                    return true;
            }

            return false;
        }

        public static void ListsRemoveCaseInsensitive<T>(List<T> List, object Item)
        {
            if (List == null || Item == null)
                return;

            for (int i = 0; i < List.Count; i++)
            {
                if (List[i].ToString().ToLower() == Item.ToString().ToLower())
                {
                    List.RemoveAt(i);
                    // RemoveAt shifts later elements down, so the index steps back to re-check the
                    // element that moved into slot i. This is how every match gets removed, not
                    // just the first.
                    i--;
                }
            }
        }

        /// <summary>
        /// Order-sensitive: lists are equal only if they have the same count and Equals holds at
        /// each position.
        /// </summary>
        public static bool ListsEqual<T>(List<T> List1, List<T> List2)
        {
            if (List1.Count != List2.Count)
                return false;

            for (int i = 0; i < List1.Count; i++)
            {
                if (!List1[i].Equals(List2[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Each element of List1 must match either at its own index or at some other index of
        /// List2. Counts of repeated values are not compared, so [a, a, b] and [a, b, b] compare
        /// equal.
        /// </summary>
        public static bool ListsEqualAnyOrder<T>(List<T> List1, List<T> List2)
        {
            if (List1.Count != List2.Count)
                return false;

            for (int i = 0; i < List1.Count; i++)
            {
                if (List1[i].Equals(List2[i]))
                    continue;

                bool bFound = false;
                for (int c = 0; c < List2.Count; c++)
                {
                    if (i == c)
                        continue;

                    if (List1[i].Equals(List2[c]))
                    {
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The same-index shortcut uses Equals. The search over the other positions compares
        /// lowercased ToString text instead.
        /// </summary>
        public static bool ListsEqualAnyOrderCaseInsensitive<T>(List<T> List1, List<T> List2)
        {
            if (List1.Count != List2.Count)
                return false;

            for (int i = 0; i < List1.Count; i++)
            {
                if (List1[i].Equals(List2[i]))
                    continue;

                bool bFound = false;
                for (int c = 0; c < List2.Count; c++)
                {
                    if (i == c)
                        continue;

                    if (List1[i].ToString().ToLower().Equals(List2[c].ToString().ToLower()))
                    {
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Positional comparison of lowercased ToString text, so ["A", "b"] equals ["a", "B"] but
        /// not ["b", "a"].
        /// </summary>
        public static bool ListsEqualCaseInsensitive<T>(List<T> List1, List<T> List2)
        {
            if (List1.Count != List2.Count)
                return false;

            for (int i = 0; i < List1.Count; i++)
            {
                if (!List1[i].ToString().ToLower().Equals(List2[i].ToString().ToLower()))
                    return false;
            }

            return true;
        }

        // See http://www.codeproject.com/Tips/72105/Detecting-the-operating-System-Version-Without-the
        static System.OperatingSystem osInfo = System.Environment.OSVersion;
        /// <summary>
        /// These checks compare the NT version read once into osInfo. Major version 6 or higher
        /// passes here; IsWin7 needs 6.1 or higher, and IsWin8 needs 6.2 or higher. Any major
        /// version above 6 passes all three.
        /// </summary>
        public static bool IsVistaOrBetter()
        {
            return osInfo.Platform == System.PlatformID.Win32NT && !(osInfo.Version.Major < 6);
        }

        public static bool IsWin7()
        {
            return osInfo.Platform == System.PlatformID.Win32NT && (osInfo.Version.Major > 6 || osInfo.Version.Major >= 6 && osInfo.Version.Minor >= 1);
        }

        public static bool IsWin8()
        {
            return osInfo.Platform == System.PlatformID.Win32NT && (osInfo.Version.Major > 6 || osInfo.Version.Major >= 6 && osInfo.Version.Minor >= 2);
        }

        /// <summary>
        /// Checks the pointer size of this process, so a 32-bit process on a 64-bit OS returns
        /// false.
        /// </summary>
        public static bool Is64BitMode()
        {
            return System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr)) == 8;
        }

        /// <summary>
        /// Returns the default user profile folder, creating it if it is missing. Every failure,
        /// including exceptions, yields an empty string.
        /// </summary>
        public static string DefaultUserProfileDirectory
        {
            get
            {
                string ProfileDir = "";
                try
                {
                    int Size = 0;
                    // The first call passes no buffer and only receives the required size in
                    // characters. The second call then fills a buffer of that size.
                    GetDefaultUserProfileDirectory(null, ref Size);
                    if (Size <= 0)
                        return "";
                    System.Text.StringBuilder dir = new System.Text.StringBuilder(Size);

                    // The API returns zero on failure.
                    bool Failed = (0 == GetDefaultUserProfileDirectory(dir, ref Size));
                    if (Failed)
                        return "";

                    string ProfilePath = dir.ToString();
                    // If the folder cannot be created, or still does not exist after the attempt,
                    // an empty string is returned.
                    if (!Directory.Exists(ProfilePath))
                    {
                        Directory.CreateDirectory(ProfilePath);
                        if (!Directory.Exists(ProfilePath))
                            return "";
                    }
                    ProfileDir = ProfilePath;
                }
                catch (System.Exception) { }
                return ProfileDir;
            }
        }

        /// <summary>
        /// Runs QuickMethod once, after Delay milliseconds. It uses a Windows Forms timer, whose
        /// Tick is raised through the message loop of the thread that started it. The timer stops
        /// itself before the callback runs, so it never fires twice.
        /// </summary>
        public static void QuickTimer(int Delay, MethodInvoker QuickMethod)
        {
            System.Windows.Forms.Timer QuickTimer = new System.Windows.Forms.Timer();
            QuickTimer.Interval = Delay;
            QuickTimer.Tick += delegate(object sender, System.EventArgs e)
            {
                ((System.Windows.Forms.Timer)sender).Stop();
                QuickMethod();
            };
            QuickTimer.Start();
        }

        public static void QuickTimer(int Delay, System.EventHandler QuickMethod)
        {
            System.Windows.Forms.Timer QuickTimer = new System.Windows.Forms.Timer();
            QuickTimer.Interval = Delay;
            QuickTimer.Tick += delegate(object sender, System.EventArgs e)
            {
                ((System.Windows.Forms.Timer)sender).Stop();
                // The callback receives the timer itself as the sender.
                QuickMethod(QuickTimer, new System.EventArgs());
            };
            QuickTimer.Start();
        }

        /// <summary>
        /// A parameterless lambda fits both MethodInvoker and Action. The priority attribute makes
        /// the compiler choose this overload instead of reporting the call as ambiguous.
        /// </summary>
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public static void QuickTimer(int Delay, System.Action QuickMethod)
        {
            System.Windows.Forms.Timer QuickTimer = new System.Windows.Forms.Timer();
            QuickTimer.Interval = Delay;
            QuickTimer.Tick += delegate(object sender, System.EventArgs e)
            {
                ((System.Windows.Forms.Timer)sender).Stop();
                QuickMethod();
            };
            QuickTimer.Start();
        }

        /// <summary>
        /// Base class for cached values that can all be invalidated together through ResetAll.
        /// </summary>
        internal class ResettableCachableObject
        {
            public ResettableCachableObject()
            {
                // Every instance registers itself here, and the static list keeps a reference to
                // each instance for as long as the process runs.
                AllCacheables.Add(this);
            }

            public static List<ResettableCachableObject> AllCacheables = new List<ResettableCachableObject>();
            public static void ResetAll()
            {
                foreach (ResettableCachableObject CachedObject in AllCacheables)
                    CachedObject.Reset();
            }
            public virtual void Reset()
            {

            }
        }

        /// <summary>
        /// A value paired with an IsSet flag. Callers check IsSet before trusting Value.
        /// </summary>
        internal class CachableObject<T> : ResettableCachableObject
        {
            private T _Value;
            public T Value
            {
                get { return _Value; }
                set
                {
                    _Value = value;
                    _IsSet = true;
                }
            }

            private bool _IsSet = false;
            public bool IsSet
            {
                get
                {
                    return _IsSet;
                }
                private set
                {
                    _IsSet = value;
                }
            }

            /// <summary>
            /// Reset clears only the flag. The old value stays in _Value until it is overwritten.
            /// </summary>
            public override void Reset()
            {
                _IsSet = false;
            }
        }

        /// <summary>
        /// The mutex is kept in a static field so this process keeps ownership of it for the rest
        /// of its run.
        /// </summary>
        private static System.Threading.Mutex mutex = null;
        public static System.Threading.Mutex Mutex { get { return mutex; } }
        /// <summary>
        /// Result of the first EnsureOnly call. Later calls return it, whatever name they pass.
        /// </summary>
        private static bool EnsureOnlyResult = false;

        /// <summary>
        /// Runs once per application. Used to prevent multiple instances of BINS
        /// </summary>
        /// <param name="UniqueString"></param>
        /// <returns></returns>
        public static bool EnsureOnly(string UniqueString)
        {
            try
            {
                TraceLog.WriteLine("BINSPERF: Ensure only?" + UniqueString + ": " + EnsureOnlyResult);
                lock (UniqueString)
                {
                    if (mutex != null)
                    {
                        TraceLog.WriteLine("BINSPERF: Ensure only result cached " + UniqueString + ": " + EnsureOnlyResult);
                        return EnsureOnlyResult;
                    }

                    // The name joins UniqueString, the session ID and the user name, so the check
                    // is separate for each user and each session.
                    string MutexName = UniqueString + System.Diagnostics.Process.GetCurrentProcess().SessionId + System.Environment.UserName;
                    mutex = new System.Threading.Mutex(false, MutexName);
                    // WaitOne with a zero timeout tries to take the mutex without waiting. It
                    // returns true only if no other holder exists, which means this is the first
                    // instance.
                    EnsureOnlyResult = mutex.WaitOne(0, false);
                    TraceLog.WriteLine("BINSPERF: Ensure only result for " + UniqueString + "/" + MutexName + ": " + EnsureOnlyResult);
                    return EnsureOnlyResult;
                }
            }
            catch (System.Exception ex)
            {
                // On any exception, including an abandoned mutex raised by WaitOne, the method
                // reports true, so startup goes on as if this were the only instance.
                Error.Log("Failure during ensure only", ex);
                return true;
            }
        }

        /// <summary>
        /// The string is hashed as UTF-16 little-endian bytes, so the same text gives a different
        /// digest than its UTF-8 form.
        /// </summary>
        public static string GenerateMD5(string Value)
        {
            return GenerateMD5(Encoding.Unicode.GetBytes(Value));
        }

        public static string GenerateMD5(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            MD5CryptoServiceProvider CryptoProvider = new MD5CryptoServiceProvider();
            byte[] hash = CryptoProvider.ComputeHash(data);
            // Each of the 16 hash bytes becomes two lowercase hex digits (10 becomes "0a"), giving
            // a 32-character string.
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Pbgra32 and Format32bppPArgb share the same premultiplied byte layout, so the raw pixels
        /// can be handed to GDI+ without reordering.
        /// </summary>
        public static unsafe System.Drawing.Bitmap ConvertImageSourceToBitmap(BitmapSource bitmapSource)
        {
            // The pixels are read as 32bpp PArgb, so any other source format is converted to it
            // first.
            if (bitmapSource.Format != PixelFormats.Pbgra32)
                bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Pbgra32, null, 0);

            // Plotting it on a image surface object.
            int width = bitmapSource.PixelWidth;
            int height = bitmapSource.PixelHeight;
            // The stride is padded to whole bytes per pixel. For example, a 32bpp image 10 pixels
            // wide has a stride of 40.
            int stride = width * ((bitmapSource.Format.BitsPerPixel + 7) / 8);
            byte[] bits = new byte[height * stride];

            bitmapSource.CopyPixels(bits, stride, 0);

            // The pixel array is pinned only inside this block. pinnedBmp reads straight from that
            // memory, so its pixels are drawn into bmp, which owns its own storage, before the
            // block ends.
            fixed (byte* pB = bits)
            {
                System.IntPtr ptr = new System.IntPtr(pB);

                // +++++++++++++++++++++++++++++ 
                // +++ Create the BITMAP    +++ 
                // +++++++++++++++++++++++++++++ 
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (System.Drawing.Bitmap pinnedBmp = new System.Drawing.Bitmap(width, height, stride,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb, ptr))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // SourceCopy writes the source pixels, alpha included, instead of blending
                    // them over bmp's blank pixels.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(pinnedBmp, 0, 0, width, height);
                }
                // The caller owns the returned bitmap and is responsible for disposing it.
                return bmp;
            }
        }

        /// <summary>
        /// Returns null for a null bitmap or one with no area; otherwise returns a 96 DPI Bgra32
        /// image.
        /// </summary>
        public static BitmapSource ConvertBitmapToImageSource(System.Drawing.Bitmap Img)
        {
            if (Img == null || Img.Width <= 0 || Img.Height <= 0)
                return null;

            // Format32bppArgb is stored as B, G, R, A bytes, which is exactly Bgra32, so the
            // locked memory can be passed straight to BitmapSource.Create.
            System.Drawing.Imaging.BitmapData data = Img.LockBits(new System.Drawing.Rectangle(0, 0, Img.Width, Img.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            BitmapSource bmp = BitmapSource.Create(Img.Width, Img.Height, 96, 96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * Img.Height, data.Stride);

            try
            {
                // Freezing lets the image be used from other threads. If freezing fails, the error
                // is ignored and the unfrozen image is returned.
                bmp.Freeze();
            }
            catch { }
            // The bits are unlocked only after BitmapSource.Create has read from Scan0, because
            // that pointer is valid only while the bitmap is locked.
            Img.UnlockBits(data);

            return bmp;
        }

        /// <summary>
        /// Resolves a full shortcut path to its display name. If an exception occurs, the last
        /// value reached is returned: the bare file name, or the path itself if FileInfo rejects
        /// it.
        /// </summary>
        public static string GetLocalizedNameOfLink(string Path)
        {
            string DefaultStringIfFailCalcLocalizedName = Path;

            try
            {
                DefaultStringIfFailCalcLocalizedName = new System.IO.FileInfo(Path).Name;
                DefaultStringIfFailCalcLocalizedName = GetLocalizedNameOfLink(new System.IO.FileInfo(Path).DirectoryName, new System.IO.FileInfo(Path).Name);
            }
            catch { /*File Not found, just return path*/}
            return DefaultStringIfFailCalcLocalizedName;
        }

        /// <summary>
        /// Looks up LinkName in the LocalizedFileNames section of the folder's desktop.ini. The
        /// link name is returned unchanged when there is no desktop.ini or no usable entry.
        /// </summary>
        public static string GetLocalizedNameOfLink(string Folder, string LinkName)
        {
            string desktopIniFile = Path.Combine(Folder, "desktop.ini");
            if (!File.Exists(desktopIniFile))
                return LinkName;

            string ShortcutDisplayName = RenvaVex.Common.Win32.GetPrivateProfileString(desktopIniFile, "LocalizedFileNames", LinkName, "");
            // A value starting with "@" is a resource reference, and it is replaced by the text
            // that SHLoadIndirectString loads.
            if (ShortcutDisplayName.StartsWith("@"))
                ShortcutDisplayName = RenvaVex.Common.Win32.SHLoadIndirectString(ShortcutDisplayName);

            if (ShortcutDisplayName.Trim() == "")
                return LinkName;

            // The extension is appended to the display name, so LinkName "Foo.lnk" mapped to "Bar"
            // returns "Bar.lnk".
            return ShortcutDisplayName + ".lnk";
        }
    } // Utils
}
