/*
 * Collects install, system and usage counters into one object and moves them to and from an
 * "&KEY=value" string. FromString reads each known key from such a string, and missing or
 * unparsable keys become empty or zero. ToString first refreshes the system info, writes every
 * field in that format plus culture names, then encrypts the whole string. Valid and ValidStats
 * act as gates; ValidStats also demands non-zero counters and minimum activity.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using TaskbarDock;
using RenvaVex.Common;
using static TaskbarDock.ShellIntegrationInterface;

namespace TaskbarDockUI.Services
{
    public class UsageData : Settings.StatusData
    {
        /// <summary>
        /// Chains to the parameterless constructor, then parses; an empty string leaves every
        /// default in place.
        /// </summary>
        public UsageData(string Data)
            : this()
        {
            FromString(Data);
        }

        public String Version = "";
        public String Date = "";
        public String GUID = "";
        public int BRegistered = 0;

        // System properties
        private String ScreenRes = "";
        private int NScreens = 0;
        private int NRamMB = 0;
        private int BSmallIcons = 0;
        private int BTaskbarGrouping = 0;
        private int DPI = 0;
        private int BDWM = 0;
        private int BFences = 0;
        private int NDesktopIcons = 0;

        // Usage properties
        public uint TActive = 0;
        public uint TMouseInTaskbar = 0;
        public uint NTaskbarClicks = 0;
        public uint NAeroPeekClicks = 0;


        public UsageData()
        {
        }

        public void RefreshSysInfo()
        {
            // Date is stamped as month/day/year without zero padding, and only when it is empty,
            // so data loaded from storage keeps its original day.
            if (Date == "") Date = DateTime.Today.Month + "/" + DateTime.Today.Day + "/" + DateTime.Today.Year;

            // GUID is overwritten with the current install key on every refresh, even if
            // FromString loaded a different one.
            GUID = Settings.InstallKey;
            BRegistered = BoolToInt(Settings.SerialNumber != "");

            String DateString = DateTime.Today.Month + "/" + DateTime.Today.Day + "/" + DateTime.Today.Year;
            // System properties are measured again only when the record's date is today; a record
            // from an earlier day keeps the values it was loaded with.
            if (Date == DateString)
            {
                // Gives primary screen width and height, for example "1920x1080".
                ScreenRes = Screen.PrimaryScreen.Bounds.Width + "x" + Screen.PrimaryScreen.Bounds.Height;
                NScreens = Screen.AllScreens.Length;
                NRamMB = (int)Settings.GetMemoryInfoInMB();
                BSmallIcons = BoolToInt(TaskbarListIcons.IconSize == 16);
                BTaskbarGrouping = BoolToInt(Taskbar.TaskbarMode == Taskbar.TaskbarModeType.OneLevelWithProgress);
                DPI = RenvaVex.Common.Win32.GetDPI();
                BDWM = BoolToInt(DWM.IsCompositionEnabled);
                // Set to 1 when a top-level window with that class name exists.
                BFences = BoolToInt(RenvaVex.Common.Win32.FindWindow("DesktopDockDllMain", "") != IntPtr.Zero);
                NDesktopIcons = 0;
            }
        }

        private static int BoolToInt(bool Value)
        {
            return (Value ? 1 : 0);
        }

        public bool Valid
        {
            get
            {
                // Valid needs only GUID and Date; the usage counters are checked separately by
                // ValidStats.
                if (GUID == "") return false;
                if (Date == "") return false;
                return true;
            }
        }

        public bool ValidStats
        {
            get
            {
                if (GUID == "") return false;
                if (NBins == 0 || NIconsInBins == 0 || NIconsInBins_Avg == 0 || NPinnedIcons == 0) return false;
                // 5 * 60 * 1000 = 300000, so a TActive of 299999 fails. TAnyBinOpen must exceed
                // 2000, and NBinsOpened must be at least 3.
                if (TActive < 5 * 60 * 1000) return false;
                if (NTaskbarClicks == 0 || NBinClicks == 0) return false;
                if (NBinsOpened <= 2) return false;
                if (TAnyBinOpen <= 2 * 1000) return false;
                if (TMouseInBin == 0) return false;
                return true;
            }
        }

        public void FromString(String Data)
        {
            // Empty input returns at once and keeps all current values, GUID included.
            if (Data == "") return;

            Version = FindToken(Data, "&V=");
            Date = FindToken(Data, "&D=");
            GUID = FindToken(Data, "&G=");
            BRegistered = FindTokenInt(Data, "&R=");

            // A record without a GUID takes the current install key.
            if (GUID == "") GUID = Settings.InstallKey;

            ScreenRes = FindToken(Data, "&SR=");
            NScreens = FindTokenInt(Data, "&NS=");
            NRamMB = FindTokenInt(Data, "&NRAM=");
            BSmallIcons = FindTokenInt(Data, "&BSM=");
            BTaskbarGrouping = FindTokenInt(Data, "&BTG=");
            DPI = FindTokenInt(Data, "&DPI=");
            BDWM = FindTokenInt(Data, "&DWM=");
            BFences = FindTokenInt(Data, "&BF=");
            NDesktopIcons = FindTokenInt(Data, "&NDI=");

            NBins = FindTokenUInt(Data, "&NB=");
            NIconsInBins = FindTokenUInt(Data, "&NIB=");
            NIconsInBins_Avg = FindTokenUInt(Data, "&NIB_A=");
            NPinnedIcons = FindTokenUInt(Data, "&NP=");
            TActive = FindTokenUInt(Data, "&TA=");
            TMouseInTaskbar = FindTokenUInt(Data, "&TMIT=");
            NBinOpenSessions = FindTokenUInt(Data, "&NBOS=");
            TBinOpenSessions = FindTokenUInt(Data, "&TBOS=");
            NTaskbarClicks = FindTokenUInt(Data, "&NTC=");
            NBinClicks = FindTokenUInt(Data, "&TBC=");
            NAeroPeekClicks = FindTokenUInt(Data, "&TAPC=");

            NBinsOpened = FindTokenUInt(Data, "&NBO=");
            NBinsOpened_OpenForMinTime = FindTokenUInt(Data, "&NBO_MT=");
            NBinsOpened_HoverForMinTime = FindTokenUInt(Data, "&NBO_MTH=");
            NBinsOpened_ResultMouseover = FindTokenUInt(Data, "&NBO_RM=");
            NBinsOpened_ResultClick = FindTokenUInt(Data, "&NBO_RC=");

            TAnyBinOpen = FindTokenUInt(Data, "&TBO=");
            TAnyBinOpen_OpenForMinTime = FindTokenUInt(Data, "&TBO_MT=");
            TAnyBinOpen_HoverForMinTime = FindTokenUInt(Data, "&TBO_MTH=");
            TAnyBinOpen_ResultMouseover = FindTokenUInt(Data, "&TBO_RM=");
            TAnyBinOpen_ResultClick = FindTokenUInt(Data, "&TBO_RC=");

            TMouseInBin = FindTokenUInt(Data, "&TMIB=");
            TMouseInBin_HoverForMinTime = FindTokenUInt(Data, "&TMIB_MT=");
            TMouseInBin_ResultClick = FindTokenUInt(Data, "&TMIB_RC=");

        }

        public String FindToken(String Data, String Token)
        {
            // Spaces, '?', '&' and '=' are trimmed from both ends and the key is rewrapped, so
            // "&NB=", "NB" and "?NB=" all search for "&NB=". The surrounding '&' and '=' keep a
            // short key from matching inside a longer one such as "&NBO=".
            String TokenNorm = "&" + Token.Trim(" ?&=".ToCharArray()) + "=";
            // When a key appears more than once, its first occurrence wins.
            int Index = Data.IndexOf(TokenNorm);
            if (Index < 0) return "";

            Data = Data.Substring(Index + TokenNorm.Length);

            // A value is read up to the next '&', or to the end for the last field in a string. A
            // field whose value is itself empty reads as empty.
            Index = Data.IndexOf("&");
            // Trace with Data "&NB=3&NIB=7": for "&NB=" the remainder is "3&NIB=7", '&' sits at
            // index 1, and the result is "3". For "&NIB=" the remainder "7" has no '&', so all of
            // it is returned.
            if (Index == 0) return "";
            if (Index > 0) Data = Data.Substring(0, Index);

            return Data;
        }

        public uint FindTokenUInt(String Data, String Token)
        {
            uint Result = 0;
            // TryParse leaves 0 on failure, so missing, empty, negative or out-of-range values all
            // read as 0.
            UInt32.TryParse(FindToken(Data, Token), out Result);
            return Result;
        }

        public int FindTokenInt(String Data, String Token)
        {
            int Result = 0;
            int.TryParse(FindToken(Data, Token), out Result);
            return Result;
        }

        public String ToString(bool ForTransmit)
        {
            // Serializing refreshes the system info first, so calling ToString changes Date, GUID
            // and the system fields.
            RefreshSysInfo();

            String Data = "";
            // The version is always written as 1, whatever the Version field holds.
            Data += "&V=1";
            Data += "&D=" + Date;
            Data += "&G=" + GUID;
            Data += "&R=" + BRegistered;

            try
            {
                // '&' and '=' are stripped so culture names can't split fields; if a culture
                // lookup fails, the remaining culture keys are skipped. FromString does not read
                // these keys back.
                Data += "&LWIN3=" + CultureInfo.CurrentCulture.ThreeLetterWindowsLanguageName.ToString().Replace("&", "").Replace("=", "");
                Data += "&LISO2=" + CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToString().Replace("&", "").Replace("=", "");
                Data += "&LKBD3=" + CultureInfo.CurrentUICulture.Name.ToString().Replace("&", "").Replace("=", "");
            }
            catch
            {
            }

            Data += "&SR=" + ScreenRes;
            Data += "&NS=" + NScreens;
            Data += "&NRAM=" + NRamMB;
            Data += "&BSM=" + BSmallIcons;
            Data += "&BTG=" + BTaskbarGrouping;
            Data += "&DPI=" + DPI;
            Data += "&DWM=" + BDWM;
            Data += "&BF=" + BFences;
            Data += "&NDI=" + NDesktopIcons;

            Data += "&NB=" + NBins ;
            Data += "&NIB=" + NIconsInBins ;
            Data += "&NIB_A=" + NIconsInBins_Avg ;
            Data += "&NP=" + NPinnedIcons ;
            Data += "&TA=" + TActive ;
            Data += "&TMIT=" + TMouseInTaskbar ;
            Data += "&NBOS=" + NBinOpenSessions ;
            Data += "&TBOS=" + TBinOpenSessions ;
            Data += "&NTC=" + NTaskbarClicks ;
            Data += "&TBC=" + NBinClicks ;
            Data += "&TAPC=" + NAeroPeekClicks ;

            Data += "&NBO=" + NBinsOpened;
            Data += "&NBO_MT=" + NBinsOpened_OpenForMinTime;
            Data += "&NBO_MTH=" + NBinsOpened_HoverForMinTime;
            Data += "&NBO_RM=" + NBinsOpened_ResultMouseover;
            Data += "&NBO_RC=" + NBinsOpened_ResultClick;

            Data += "&TBO=" + TAnyBinOpen;
            Data += "&TBO_MT=" + TAnyBinOpen_OpenForMinTime;
            Data += "&TBO_MTH=" + TAnyBinOpen_HoverForMinTime;
            Data += "&TBO_RM=" + TAnyBinOpen_ResultMouseover;
            Data += "&TBO_RC=" + TAnyBinOpen_ResultClick;

            Data += "&TMIB=" + TMouseInBin;
            Data += "&TMIB_MT=" + TMouseInBin_HoverForMinTime;
            Data += "&TMIB_RC=" + TMouseInBin_ResultClick;

            // Attempt to encrypt the data
            {
                try
                {
                    // ForTransmit picks RSA with the activation public key and key size; otherwise
                    // DES with a symmetric key.
                    if (ForTransmit)
                    {
                        Data = BinsWeb.Encryption.EncryptRSA(Data, TaskbarDockUI.Services.Activation.Keys.Activation_PublicKey, TaskbarDockUI.Services.Activation.Keys.Activation_AsymKeySize);
                    }
                    else
                    {
                        Data = BinsWeb.Encryption.EncryptDES(Data, TaskbarDockUI.Services.Activation.Keys.Activation_PublicSymetricalEncryptionKey_FirstPass);
                    }
                }
                catch (Exception ex)
                {
                    // If encryption fails, the error is logged and an empty string is returned
                    // instead of the plain text.
                    Data = "";
                    Error.Log("Error composing data: " + ex.Message, ex);
                }
            }

            return Data;
        }

    }
}
