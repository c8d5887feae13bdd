using System;
using System.Runtime.InteropServices;

namespace TaskbarDock
{
    /// <summary>
    /// Desktop Window Manager (dwmapi) calls.
    /// </summary>
    public static class DWM
    {
        const int DWM_BB_ENABLE = 0x00000001;
        const int DWM_BB_BLURREGION = 0x00000002;
        const int DWM_BB_TRANSITIONONMAXIMIZED = 0x00000004;

        /// <summary>
        /// DWM_BLURBEHIND; the constructor marks all three settings as given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DwmBlurBehind
        {
            public int dwFlags;
            public bool fEnable;
            public IntPtr hRgn;
            public bool fTransitionOnMaximized;

            public DwmBlurBehind(bool Enable, IntPtr hRgn, bool TransitionOnMaximized)
            {
                dwFlags = DWM_BB_ENABLE | DWM_BB_BLURREGION | DWM_BB_TRANSITIONONMAXIMIZED;
                fEnable = Enable;
                this.hRgn = hRgn;
                fTransitionOnMaximized = TransitionOnMaximized;
            }
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmIsCompositionEnabled(out bool pfEnabled);

        [DllImport("dwmapi.dll")]
        public static extern int DwmEnableBlurBehindWindow(IntPtr hWnd, ref DwmBlurBehind pBlurBehind);

        /// <summary>
        /// False where dwmapi is missing (before Vista) or composition is off.
        /// </summary>
        public static bool IsCompositionEnabled
        {
            get
            {
                try
                {
                    bool Enabled;
                    return DwmIsCompositionEnabled(out Enabled) == 0 && Enabled;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }
    }
}
