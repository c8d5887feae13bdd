/*
 * Holds the program's settings as static properties backed by the registry through RegistryUtils,
 * plus a few values read live from the system. Plain properties go to the registry on every get
 * and set. Cached ones keep their value in a Utils.CachableObject field: the getter loads from the
 * registry only while IsSet is false, and the setter updates the cache and then writes the
 * registry. ClearCachedSettings resets those caches so that later reads go back to the registry.
 * BroadcastBinsSettingsChange posts a registered window message to all top-level windows. Usage
 * counters come from a RetrieveToday callback that other code can install.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using RenvaVex.Common;

namespace TaskbarDock
{
    /// <summary>
    /// Static, so the cache fields below are shared by the whole process: a value cached by one
    /// caller is what every other caller in the process reads until the caches are reset.
    /// </summary>
    static public class Settings   // primary execution state
    {
        #region Chaching

        // cached to limit registry hits

        private static Utils.CachableObject<bool> _CompleteAutohideEnabled = new Utils.CachableObject<bool>();
        /// <summary>
        /// Like the field above, each of these backs the property of the same name without the
        /// underscore. It starts unset, is filled from the registry on the first get, and is filled
        /// directly by the property's setter.
        /// </summary>
        private static Utils.CachableObject<bool> _TrayPopupEnabled = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _NubsEnabled = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _AeroPeekAbovePopupEnabled = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _UseJumpListsInBins = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _DropFilesEnabled = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _ShowPlusButton = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _CycleOpenWindowsOnClick = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _HilightPrimaryIcon = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<int> _StyleIdle = new Utils.CachableObject<int>();
        private static Utils.CachableObject<int> _StyleRunning = new Utils.CachableObject<int>();
        private static Utils.CachableObject<int> _StyleTransparencyMinis = new Utils.CachableObject<int>();
        private static Utils.CachableObject<int> _StyleTransparencyBackdrop = new Utils.CachableObject<int>();
        private static Utils.CachableObject<bool> _LabelsFilesOnly = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<int> _LabelsMode = new Utils.CachableObject<int>();
        private static Utils.CachableObject<bool> _HotkeyChordsEnabled = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _HotkeyShowsBins = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<int> _MouseClickAction = new Utils.CachableObject<int>();
        private static Utils.CachableObject<bool> _OptimizeForLowMemory = new Utils.CachableObject<bool>();
        /// <summary>
        /// A boxed bool where null means "not yet computed". It is a plain object rather than a
        /// cache object, so ClearCachedSettings, which only calls
        /// ResettableCachableObject.ResetAll, does not clear it. The memory query that computes it
        /// runs only while it is still null.
        /// </summary>
        private static object OptimizeFormMemoryDefault = null;
        private static Utils.CachableObject<bool> _InstantAeroPeek = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _BlockAeroPeek = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _FilterAeroPeek = new Utils.CachableObject<bool>();
        private static Utils.CachableObject<bool> _LockBins = new Utils.CachableObject<bool>();

        #endregion   

        /// <summary>
        /// RegisterWindowMessage returns the same message ID to every process that registers the
        /// same string, so windows in other processes can recognise this broadcast. The ID is
        /// obtained once, during static initialisation.
        /// </summary>
        public static int BinsSettingsChangedMessage = RenvaVex.Common.Win32.RegisterWindowMessage("TaskbarDock::SettingsChanged");

        /// <summary>
        /// Posted rather than sent, so it returns at once without waiting on the receiving windows.
        /// No data is carried (both parameters are zero), so receivers only learn that something
        /// changed and must reread the values themselves. None of the property setters here call
        /// this, so code that changes settings must broadcast separately.
        /// </summary>
        public static void BroadcastBinsSettingsChange()
        {
			// notify bins
			RenvaVex.Common.Win32.PostMessage(RenvaVex.Common.Win32.HWND_BROADCAST, Settings.BinsSettingsChangedMessage, IntPtr.Zero, IntPtr.Zero);
        }

        public static void ClearCachedSettings()
        {
            // The cached getters reread the registry only while their IsSet is false. Resetting
            // here is how values written by another process become visible to this one, for
            // example after receiving BinsSettingsChangedMessage.
            Utils.ResettableCachableObject.ResetAll();
        }

        #region Tips

        /// <summary>
        /// Tips
        /// </summary>
        public static class Tips
        {
            public static bool ChangePrimaryIconWarning
            {
                // Not cached: every get reads the Binny_Tips key, with false as the fallback, and
                // every set writes it straight away.
                get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Tips, "ChangePrimaryIconWarning", false); }
                set { RegistryUtils.SaveCU(Constants.Registry.Binny_Tips, "ChangePrimaryIconWarning", value); }
            }
        }

        #endregion

        #region REGISTRY

        /// <summary>
        /// Kept under the Binny_Installation key rather than Binny_Settings, but read and written
        /// through LoadCU/SaveCU like the ordinary settings.
        /// </summary>
        public static bool StartMenuEntryCreated
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Installation, "StartMenuEntryCreated", false); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Installation, "StartMenuEntryCreated", value); }
        }

        public static bool UpdateWithoutRebooting
        {
            get
            {
                return false;
            }
            set
            {
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "UpdateWithoutRebooting", value);
            }
        }

        /// <summary>
        /// Uncached, like the properties above it: every get costs a registry read, so code that
        /// reads these often pays for each read.
        /// </summary>
        public static bool AutoCheckForUpdates
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "AutoCheckForUpdates", true); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "AutoCheckForUpdates", value); }
        }

        public static bool BinElevatedPrograms
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "BinElevatedPrograms", true); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "BinElevatedPrograms", value); }
        }

        public static bool UseBetas
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "UseBetas", false); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "UseBetas", value); }
        }

        /// <summary>
        /// An int with 0 as the fallback, so 0 is what callers see before any update has been
        /// skipped.
        /// </summary>
        public static int LastSkippedUpdate
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LastSkippedUpdate", 0); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LastSkippedUpdate", value); }
        }

        /// <summary>
        /// Stored under the Binny_Tips key, alongside ChangePrimaryIconWarning, rather than under
        /// the settings key. Reads as 0 until it is first written.
        /// </summary>
        public static int FeedbackDialogShown
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Tips, "FeedbackDialogShown", 0); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Tips, "FeedbackDialogShown", value); }
        }

        public static int SurveyDialogShown
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Tips, "SurveyDialogShown", 0); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Tips, "SurveyDialogShown", value); }
        }

        /// <summary>
        /// Goes through LoadLM/SaveLM instead of the LoadCU/SaveCU pair used by most properties
        /// here. The fallback is an empty string.
        /// </summary>
        public static string InstallKey
        {
            get { return RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "InstallKey", ""); }
            set { RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "InstallKey", value); }
        }

        /// <summary>
        /// Asked from the shell on every get and never stored. Bottom is returned whenever the
        /// taskbar window or its position can't be obtained.
        /// </summary>
        public static DockStyle TaskbarEdge
        {
            get
            {
                DockStyle dock = DockStyle.Bottom;
                try
                {
                    RenvaVex.Common.Win32.APPBARDATA barData = new RenvaVex.Common.Win32.APPBARDATA();
                    // SHAppBarMessage requires cbSize to equal the marshalled size of APPBARDATA;
                    // the call is not meaningful without it.
                    barData.cbSize = (uint)Marshal.SizeOf(typeof(RenvaVex.Common.Win32.APPBARDATA));
                    // "Shell_TrayWnd" is the window class of the Windows taskbar. The handle found
                    // here is the one whose position is queried.
                    barData.hWnd = RenvaVex.Common.Win32.FindWindow("Shell_TrayWnd", "");
                    barData.lParam = IntPtr.Zero;

                    // ABM_GETTASKBARPOS returns nonzero on success and fills uEdge. On a zero
                    // return, dock keeps its initial Bottom value.
                    if (RenvaVex.Common.Win32.SHAppBarMessage((uint)RenvaVex.Common.Win32.AppBarMessages.GetTaskbarPos, ref barData) != IntPtr.Zero)
                    {
                        // Maps the shell edge to a WinForms DockStyle. For example, a taskbar
                        // docked on the left reports the Left edge and yields DockStyle.Left,
                        // while any edge value not listed falls through to Bottom.
                        if (barData.uEdge == (uint)RenvaVex.Common.Win32.AppBarEdge.Left)
                            dock = DockStyle.Left;
                        else if (barData.uEdge == (uint)RenvaVex.Common.Win32.AppBarEdge.Right)
                            dock = DockStyle.Right;
                        else if (barData.uEdge == (uint)RenvaVex.Common.Win32.AppBarEdge.Top)
                            dock = DockStyle.Top;
                        else if (barData.uEdge == (uint)RenvaVex.Common.Win32.AppBarEdge.Bottom)
                            dock = DockStyle.Bottom;
                        else
                            dock = DockStyle.Bottom;
                    }
                }
                catch
                {
                    // nada
                }
                // Any exception from the interop calls is swallowed by the empty catch above, so
                // this getter never throws and falls back to Bottom.
                return dock;
            }
        }

        /// <summary>
        /// Stored as text written with DateTime.ToString() and read back with DateTime.TryParse,
        /// both using the current culture. An empty value skips parsing, and a failed parse leaves
        /// DateTime.MinValue, because TryParse writes MinValue to its out argument on failure.
        /// </summary>
        public static DateTime DateInstalled
        {
            get
            {
                DateTime dt = DateTime.MinValue;
                string s = RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "DateInstalled", "");
                if (s != "")
                    DateTime.TryParse(s, out dt);
                return dt;
            }
            set
            {
                // Written through SaveLM, the same pair as InstallKey, while the two update-check
                // dates below use SaveCU.
                RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "DateInstalled", value.ToString());
            }
        }

        /// <summary>
        /// Same text round trip as DateInstalled. Callers can treat DateTime.MinValue as "no date
        /// recorded or not parseable".
        /// </summary>
        public static DateTime DateLastUpdate
        {
            get
            {
                DateTime dt = DateTime.MinValue;
                string s = RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "DateLastUpdate", "");
                if (s != "")
                    DateTime.TryParse(s, out dt);
                return dt;
            }
            set
            {
                RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "DateLastUpdate", value.ToString());
            }
        }

        /// <summary>
        /// Same pattern as the installation dates but stored through LoadCU/SaveCU under
        /// Binny_Settings. MinValue comes back when the value is empty or unparsable.
        /// </summary>
        public static DateTime LastUpdateCheck
        {
            get
            {
                DateTime dt = DateTime.MinValue;
                string s = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LastUpdateCheck", "");
                if (s != "")
                    DateTime.TryParse(s, out dt);
                return dt;
            }
            set
            {
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LastUpdateCheck", value.ToString());
            }
        }

        /// <summary>
        /// Kept separately from LastUpdateCheck, so the two dates can differ.
        /// </summary>
        public static DateTime LastSuccessfulUpdateCheck
        {
            get
            {
                DateTime dt = DateTime.MinValue;
                string s = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LastSuccessfulUpdateCheck", "");
                if (s != "")
                    DateTime.TryParse(s, out dt);
                return dt;
            }
            set
            {
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LastSuccessfulUpdateCheck", value.ToString());
            }
        }

        /// <summary>
        /// The first of the cached settings. Reads are served from _CompleteAutohideEnabled after
        /// the first load, and true is the fallback when nothing is stored.
        /// </summary>
        public static bool CompleteAutohideEnabled
        {
            get
            {
                // The registry is read only while the cache reports IsSet as false. Afterwards
                // gets return the cached value until ClearCachedSettings resets it.
                if (!_CompleteAutohideEnabled.IsSet)
                    _CompleteAutohideEnabled.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "CompleteAutohideEnabled", true);
                return _CompleteAutohideEnabled.Value;
            }
            set
            {
                // The cache is assigned before the registry write. Readers in this process
                // therefore see the new value even if SaveCU throws, while other processes see it
                // only after they reread the registry.
                _CompleteAutohideEnabled.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "CompleteAutohideEnabled", value);
            }
        }

        public static bool TrayPopupEnabled
        {
            get
            {
                if (!_TrayPopupEnabled.IsSet)
                    _TrayPopupEnabled.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "TrayPopupEnabled", false);
                return _TrayPopupEnabled.Value;
            }
            set
            {
                _TrayPopupEnabled.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "TrayPopupEnabled", value);
            }
        }

        public static bool NubsEnabled
        {
            get
            {
                if (!_NubsEnabled.IsSet)
                    _NubsEnabled.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "NubsEnabled", true);
                return _NubsEnabled.Value;
            }
            set
            {
                _NubsEnabled.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "NubsEnabled", value);
            }
        }

        /// <summary>
        /// Combines the user setting with the live DWM composition state. It is true only when both
        /// are on, and composition is not queried at all when the setting is off. This value is not
        /// cached, but the setting it reads is.
        /// </summary>
        public static bool AeroPeekAbovePopupEnabled_ConsiderDWM
        {
            get
            {
                if (!AeroPeekAbovePopupEnabled)
                    return false;
                else if (!DWM.IsCompositionEnabled)
                    return false;
                else
                    return true;
            }
        }

        public static bool AeroPeekAbovePopupEnabled
        {
            get
            {
                if (!_AeroPeekAbovePopupEnabled.IsSet)
                    _AeroPeekAbovePopupEnabled.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "AeroPeekAbovePopupEnabled", true);
                return _AeroPeekAbovePopupEnabled.Value;
            }
            set
            {
                _AeroPeekAbovePopupEnabled.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "AeroPeekAbovePopupEnabled", value);
            }
        }

        public static bool UseJumpListsInBins
        {
            get
            {
                // The registry value name carries a BETA suffix that the property name lacks.
                // Renaming either side would make existing saved values unreachable.
                if (!_UseJumpListsInBins.IsSet)
                    _UseJumpListsInBins.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "UseJumpListsInBinsBETA", true);
                return _UseJumpListsInBins.Value;
            }
            set
            {
                _UseJumpListsInBins.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "UseJumpListsInBinsBETA", value);
            }
        }

        public static bool DropFilesEnabled
        {
            get
            {
                if (!_DropFilesEnabled.IsSet)
                    _DropFilesEnabled.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "DropFilesEnabled", true);
                return _DropFilesEnabled.Value;
            }
            set
            {
                _DropFilesEnabled.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "DropFilesEnabled", value);
            }
        }

        public static bool ShowPlusButton
        {
            get
            {
                if (!_ShowPlusButton.IsSet)
                    _ShowPlusButton.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "ShowPlusButton", true);
                return _ShowPlusButton.Value;
            }
            set
            {
                _ShowPlusButton.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "ShowPlusButton", value);
            }
        }

        public static bool CycleOpenWindowsOnClick
        {
            get
            {
                if (!_CycleOpenWindowsOnClick.IsSet)
                    _CycleOpenWindowsOnClick.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "CycleOpenWindowsOnClick", false);
                return _CycleOpenWindowsOnClick.Value;
            }
            set
            {
                _CycleOpenWindowsOnClick.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "CycleOpenWindowsOnClick", value);
            }
        }

        /// <summary>
        /// whether to highlight the primary process icon; default false
        /// </summary>
        public static bool HilightPrimaryIcon
        {
            get
            {
                if (!_HilightPrimaryIcon.IsSet)
                    _HilightPrimaryIcon.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "HilightPrimaryIcon", false);
                return _HilightPrimaryIcon.Value;
            }
            set
            {
                _HilightPrimaryIcon.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "HilightPrimaryIcon", value);
            }
        }

        /// <summary>
        /// Bin Appearance: ["None", "Solid", "Shiny", "Translucent", "Glossy"]
        /// </summary>
        public static int StyleIdle
        {
            get
            {
                if (!_StyleIdle.IsSet)
                    _StyleIdle.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "StyleIdle", 1);
                return _StyleIdle.Value;
            }
            set
            {
                _StyleIdle.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "StyleIdle", value);
            }
        }

        /// <summary>
         // Process Appearance: ["None", "Solid", "Shiny", "Translucent", "Glossy"];
         // (and except when black and white icons are forced, then use black/white icon for open processes)
        /// </summary>
        public static int StyleRunning
        {
            get
            {
                if (!_StyleRunning.IsSet)
                    _StyleRunning.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "StyleRunning", 3);
                return _StyleRunning.Value;
            }
            set
            {
                _StyleRunning.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "StyleRunning", value);
            }
        }

        public static int StyleTransparencyMinis_Default
        {
            // 0.2 × 255 evaluates to about 51.0, and the int cast truncates it to 51. This is the
            // fallback for StyleTransparencyMinis on a 0–255 scale.
            get { return (int)(StyleTransparencyMinis_DefaultPercent * 255);  }
        }
        private const double StyleTransparencyMinis_DefaultPercent = 0.2;

        public static int StyleTransparencyMinis
        {
            get
            {
                // The computed default is used only when the registry has no value. A stored 0 is
                // kept as 0.
                if (!_StyleTransparencyMinis.IsSet)
                    _StyleTransparencyMinis.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "StyleTransparencyMinis", StyleTransparencyMinis_Default);
                return _StyleTransparencyMinis.Value;
            }
            set
            {
                _StyleTransparencyMinis.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "StyleTransparencyMinis", value);
            }
        }

        private const double StyleTransparencyBackdrop_DefaultPercent = 0;

        public static int StyleTransparencyBackdrop
        {
            get
            {
                if (!_StyleTransparencyBackdrop.IsSet)
                    _StyleTransparencyBackdrop.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "StyleTransparencyBackdrop", 0);
                return _StyleTransparencyBackdrop.Value;
            }
            set
            {
                _StyleTransparencyBackdrop.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "StyleTransparencyBackdrop", value);
            }
        }

        /// <summary>
        /// The getter picks the store by StyleRunning: ImageTransform.None or White reads
        /// StyleTransparencyBackdrop, and any other style reads StyleTransparencyMinis. For
        /// example, with StyleRunning equal to ImageTransform.None, this returns the backdrop value
        /// (fallback 0).
        /// </summary>
        public static int StyleTransparency
        {
            get
            {
                // uses backdrop or minis transparency, depending on which is being shown now

                if ((StyleRunning == (int)TaskbarDock.BinImage.ImageTransform.None) ||
                    (StyleRunning == (int)TaskbarDock.BinImage.ImageTransform.White))
                    return StyleTransparencyBackdrop;
                else
                    return StyleTransparencyMinis;
            }
            // The setter is a three-way split. With Black, the write is dropped, although the
            // getter above then reports StyleTransparencyMinis. None and White write the backdrop
            // value, and the rest write the minis value. Both writes go through the public
            // setters, so cache and registry stay in step.
            set
            {
                if (StyleRunning == (int)TaskbarDock.BinImage.ImageTransform.Black)  // "Black" = "None"
                    return;
                else if ((StyleRunning == (int)TaskbarDock.BinImage.ImageTransform.None) ||
                    (StyleRunning == (int)TaskbarDock.BinImage.ImageTransform.White))
                    StyleTransparencyBackdrop = value;
                else
                    StyleTransparencyMinis = value;
            }
        }

        public static bool LabelsFilesOnly
        {
            get
            {
                if (!_LabelsFilesOnly.IsSet)
                    _LabelsFilesOnly.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LabelsFilesOnly", true);
                return _LabelsFilesOnly.Value;
            }
            set
            {
                _LabelsFilesOnly.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LabelsFilesOnly", value);
            }
        }

        /// <summary>
        /// 0 = Never, 1 = Hover, 2 = Always
        /// </summary>
        public static int LabelsMode
        {
            get
            {
                if (!_LabelsMode.IsSet)
                    _LabelsMode.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LabelsMode", 0);
                return _LabelsMode.Value;
            }
            set
            {
                _LabelsMode.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LabelsMode", value);
            }
        }

        /// <summary>
        /// default true
        /// </summary>
        public static bool HotkeyChordsEnabled
        {
            get
            {
                if (!_HotkeyChordsEnabled.IsSet)
                    _HotkeyChordsEnabled.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "HotkeyChordsEnabled", true);
                return _HotkeyChordsEnabled.Value;
            }
            set
            {
                _HotkeyChordsEnabled.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "HotkeyChordsEnabled", value);
            }
        }

        public static bool HotkeyShowsBins
        {
            get
            {
                if (!_HotkeyShowsBins.IsSet)
                    _HotkeyShowsBins.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "HotkeyShowsBins", true);
                return _HotkeyShowsBins.Value;
            }
            set
            {
                _HotkeyShowsBins.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "HotkeyShowsBins", value);
            }
        }

        /// <summary>
        /// Stored as a plain int. The fallback is the MouseClickActions.StartMenu enum value cast
        /// to int, so readers cast it back to MouseClickActions.
        /// </summary>
        public static int MouseClickAction
        {
            get
            {
                if (!_MouseClickAction.IsSet)
                    _MouseClickAction.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "MouseClickAction", (int)MouseClickActions.StartMenu);
                return _MouseClickAction.Value;
            }
            set
            {
                _MouseClickAction.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "MouseClickAction", value);
            }
        }

        /// <summary>
        /// Sums the Capacity of each Win32_PhysicalMemory instance reported by WMI, which is given
        /// in bytes, and converts the total to megabytes. Any failure, such as WMI being
        /// unavailable, is swallowed and yields 0.
        /// </summary>
        public static double GetMemoryInfoInMB()
        {
            double result = 0;
            try
            {
                double cap = 0;
                var wmi_query = new System.Management.ObjectQuery("select * from Win32_PhysicalMemory");
                // The using blocks dispose the searcher and the result collection even if a
                // Capacity conversion throws partway through the loop.
                using (var searcher = new System.Management.ManagementObjectSearcher(wmi_query))
                using (var collection = searcher.Get())
                    foreach (var memory in collection)
                        cap += Convert.ToDouble(memory.GetPropertyValue("Capacity"));

                // Dividing by 1024 twice converts bytes to MB. For example, two 536870912-byte
                // modules total 1073741824 bytes, which gives 1024.
                result = cap / 1024 / 1024;
            }
            catch
            { 
            
            }
            return result;
        }

        /// <summary>
        /// The default depends on installed memory and is worked out before the cache check. The
        /// first get therefore runs the WMI query even when the registry already holds a value, and
        /// the query is not repeated while OptimizeFormMemoryDefault is non-null.
        /// </summary>
        public static bool OptimizeForLowMemory
        {
            get
            {
                if (OptimizeFormMemoryDefault == null)
                {
                    OptimizeFormMemoryDefault = false;
                    double MemoryInMB = GetMemoryInfoInMB();
                    // A result of 0 means the query failed or found nothing, so it is excluded
                    // rather than treated as low memory. For example, 1024 MB turns the default
                    // on, while 2048 MB or 0 leave it off.
                    if (MemoryInMB != 0 && MemoryInMB <= 1024)
                        OptimizeFormMemoryDefault = true;
                }
                if (!_OptimizeForLowMemory.IsSet)
                    _OptimizeForLowMemory.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "OptimizeForLowMemory", (bool)OptimizeFormMemoryDefault);

                return _OptimizeForLowMemory.Value;
            }
            set
            {
                _OptimizeForLowMemory.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "OptimizeForLowMemory", value);
            }
        }

        public static bool InstantAeroPeek
        {
            get
            {
                if (!_InstantAeroPeek.IsSet)
                    _InstantAeroPeek.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "InstantAeroPeek", false);
                return _InstantAeroPeek.Value;
            }
            set
            {
                _InstantAeroPeek.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "InstantAeroPeek", value);
            }
        }

        public static bool BlockAeroPeek
        {
            get
            {
                if (!_BlockAeroPeek.IsSet)
                    _BlockAeroPeek.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "BlockAeroPeek", false);
                return _BlockAeroPeek.Value;
            }
            set
            {
                _BlockAeroPeek.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "BlockAeroPeek", value);
            }
        }

        /// <summary>
        /// Unlike InstantAeroPeek and BlockAeroPeek, which fall back to false, this one falls back
        /// to true when nothing is stored.
        /// </summary>
        public static bool FilterAeroPeek
        {
            get
            {
                if (!_FilterAeroPeek.IsSet)
                    _FilterAeroPeek.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "FilterAeroPeek", true);
                return _FilterAeroPeek.Value;
            }
            set
            {
                _FilterAeroPeek.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "FilterAeroPeek", value);
            }
        }

        public static bool LockBins
        {
            get
            {
                if (!_LockBins.IsSet)
                    _LockBins.Value = RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LockBins", false);
                return _LockBins.Value;
            }
            set
            {
                _LockBins.Value = value;
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LockBins", value);
            }
        }

        public static bool UsageStats
        {
            get
            {
                return false;
            }
            set
            {
                RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "UsageStats", value);
            }
        }

        /// <summary>
        /// Received from the registration site e-mail
        /// </summary>
        public static string SerialNumber
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "SerialNumber", ""); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "SerialNumber", value); }
        }

        /// <summary>
        /// Uncached string with an empty-string fallback, stored under Binny_Settings.
        /// LastVersionBuild below holds its int companion, with 0 as the fallback.
        /// </summary>
        public static string LastVersion
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LastVersion", ""); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LastVersion", value); }
        }

        public static int LastVersionBuild
        {
            get { return RegistryUtils.LoadCU(Constants.Registry.Binny_Settings, "LastVersionBuild", 0); }
            set { RegistryUtils.SaveCU(Constants.Registry.Binny_Settings, "LastVersionBuild", value); }
        }

        #endregion REGISTRY

        #region Usage Statistics

        /// <summary>
        /// A plain bag of mutable public counters, each starting at 0. They are unsigned 32-bit, so
        /// they cannot hold negative values.
        /// </summary>
        public class StatusData
        {
            public UInt32 NBins = 0;
            public UInt32 NIconsInBins = 0;
            public UInt32 NIconsInBins_Avg = 0;
            public UInt32 NPinnedIcons = 0;
            public UInt32 NNonPinnedIcons = 0;

            public UInt32 NBinOpenSessions = 0;
            public UInt32 TBinOpenSessions = 0;

            public UInt32 NBinClicks = 0;

            public UInt32 NBinsOpened = 0;
            public UInt32 NBinsOpened_OpenForMinTime = 0;
            public UInt32 NBinsOpened_HoverForMinTime = 0;
            public UInt32 NBinsOpened_ResultMouseover = 0;
            public UInt32 NBinsOpened_ResultClick = 0;

            public UInt32 TAnyBinOpen = 0;
            public UInt32 TAnyBinOpen_OpenForMinTime = 0;
            public UInt32 TAnyBinOpen_HoverForMinTime = 0;
            public UInt32 TAnyBinOpen_ResultMouseover = 0;
            public UInt32 TAnyBinOpen_ResultClick = 0;

            public UInt32 TMouseInBin = 0;
            public UInt32 TMouseInBin_HoverForMinTime = 0;
            public UInt32 TMouseInBin_ResultClick = 0;
        }

        /// <summary>
        /// Never returns null. When no RetrieveToday callback is installed, or the callback returns
        /// null, a fresh all-zero StatusData is returned instead. The result is not cached, so each
        /// get calls the callback again.
        /// </summary>
        public static StatusData TodaysData
        {
            get
            {
                StatusData sd = null;

                if (RetrieveToday != null)
                    sd = RetrieveToday();

                if (sd == null)
                    sd = new StatusData();

                return sd;
            }
        }

        /// <summary>
        /// Signature of the callback that supplies today's counters. It takes nothing and may
        /// return null.
        /// </summary>
        public delegate StatusData RetrieveTodayHandler();

        /// <summary>
        /// A public static field that other code assigns to supply usage data. It stays null until
        /// assigned, and while it is null TodaysData falls back to zeroed counters.
        /// </summary>
        static public RetrieveTodayHandler RetrieveToday = null;

        #endregion Usage Statistics
    }
}
