using System;
using RenvaVex.Common;

namespace TaskbarDock
{
    /// <summary>
    /// Known crashes that are worked around instead of reported: a crash inside the WPF font
    /// cache (broken or incompatible installed fonts) restarts the program, and is counted so
    /// that later the WPF windows that trigger it are avoided.
    /// </summary>
    public static class CrashShims
    {
        public enum CrashBehavior { ReStart, ShowError }

        public static int FontIncompat
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "FontIncompat", 0); }
            private set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "FontIncompat", value); }
        }

        public static CrashBehavior DetectShimmedCrash(Exception ex)
        {
            for (Exception Current = ex; Current != null; Current = Current.InnerException)
            {
                string Trace = Current.StackTrace ?? "";
                if (Trace.Contains("MS.Internal.FontCache") || Trace.Contains("System.Windows.Media.GlyphTypeface"))
                {
                    FontIncompat = FontIncompat + 1;
                    return CrashBehavior.ReStart;
                }
            }
            return CrashBehavior.ShowError;
        }
    }
}
