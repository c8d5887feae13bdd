using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using Timer = System.Windows.Forms.Timer;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// Counts today's use of the taskbar and its bins into a UsageData, which Settings.TodaysData
    /// hands to the rest of the program. The settings keep it as its saved string; a day's report
    /// left from an earlier day is kept as the previous post data until it has been posted.
    /// </summary>
    public static class UsageStatsService
    {
        /// <summary>
        /// A bin open, or hovered, at least this many ms counts in the _OpenForMinTime
        /// (_HoverForMinTime) figures.
        /// </summary>
        private const uint MinTime = 1000;

        private static UsageData Today = null;
        private static Stopwatch Clock = new Stopwatch();
        private static bool WasMouseDown = false;
        private static Dictionary<ShellIntegrationInterface.TaskbarItem, BinSession> OpenBins = new Dictionary<ShellIntegrationInterface.TaskbarItem, BinSession>();

        private class BinSession
        {
            public Stopwatch Open = Stopwatch.StartNew();
            public uint MouseIn = 0;
            public bool Clicked = false;
        }

        public static void Start()
        {
            Today = new UsageData();
            try
            {
                string Saved = RegistryUtils.LoadCU(TaskbarDock.Constants.Registry.Binny_Settings, "TodaysData", "");
                if (Saved != "") Today = new UsageData(BinsWeb.Encryption.DecryptDES(Saved, TaskbarDockUI.Services.Activation.Keys.Activation_PublicSymetricalEncryptionKey_FirstPass));
            }
            catch (Exception ex)
            {
                Error.Log("Unable to read usage data", ex);
            }
            if (Today.Date == "") Today.Date = TodayString;
            Settings.RetrieveToday = delegate { return TodaysData; };

            // A press on the taskbar while the pointer is over Aero Peek is a click on Aero Peek.
            ShellIntegrationInterface.Taskbar.PressedChanged += delegate
            {
                if (ShellIntegrationInterface.Taskbar.Pressed == TaskbarIntegration.PressedStatus.None) return;
                if (ShellIntegrationInterface.AeroPeek.Mouseover) TodaysData.NAeroPeekClicks++;
                else TodaysData.NTaskbarClicks++;
            };

            ShellIntegrationInterface.TaskbarList.ItemAdded += delegate(ShellIntegrationInterface.TaskbarItem Item)
            {
                Item.PopupInitalize += BinOpened;
                Item.PopupUninitalize += BinClosed;
            };

            Clock.Start();
            Timer Sampler = new Timer();
            Sampler.Interval = 100;
            Sampler.Tick += delegate { Sample(); };
            Sampler.Start();
        }

        public static void SaveTodaysData()
        {
            if (Today == null) return;
            UsageData Data = TodaysData;
            CountBins(Data);
            RegistryUtils.SaveCU(TaskbarDock.Constants.Registry.Binny_Settings, "TodaysData", Data.ToString(false));
        }

        public static void ClearPreviousPostData()
        {
            RegistryUtils.DeleteValueCU(TaskbarDock.Constants.Registry.Binny_Settings, "PreviousPostData");
        }

        private static string TodayString
        {
            get { return DateTime.Today.Month + "/" + DateTime.Today.Day + "/" + DateTime.Today.Year; }
        }

        /// <summary>
        /// On the first use after midnight the finished day becomes the previous post data and a new
        /// day starts.
        /// </summary>
        private static UsageData TodaysData
        {
            get
            {
                if (Today.Date != TodayString)
                {
                    CountBins(Today);
                    RegistryUtils.SaveCU(TaskbarDock.Constants.Registry.Binny_Settings, "PreviousPostData", Today.ToString(false));
                    Today = new UsageData();
                    Today.Date = TodayString;
                    RegistryUtils.SaveCU(TaskbarDock.Constants.Registry.Binny_Settings, "TodaysData", Today.ToString(false));
                }
                return Today;
            }
        }

        private static void CountBins(UsageData Data)
        {
            Data.NBins = Data.NIconsInBins = Data.NPinnedIcons = Data.NNonPinnedIcons = 0;
            foreach (ShellIntegrationInterface.TaskbarItem Item in ShellIntegrationInterface.TaskbarList.Items)
            {
                int Links = Item.BinnedLinks.Count;
                if (Links > 0) Data.NBins++;
                Data.NIconsInBins += (uint)Links;
                if (Item.IsPinned) Data.NPinnedIcons++;
                else Data.NNonPinnedIcons++;
            }
            Data.NIconsInBins_Avg = Data.NBins == 0 ? 0 : Data.NIconsInBins / Data.NBins;
        }

        /// <summary>
        /// Adds the time since the last sample to the running totals; a press of the mouse with the
        /// pointer in an open bin is a click in that bin.
        /// </summary>
        private static void Sample()
        {
            uint Elapsed = (uint)Clock.ElapsedMilliseconds;
            Clock.Reset();
            Clock.Start();
            UsageData Data = TodaysData;
            Data.TActive += Elapsed;
            if (ShellIntegrationInterface.Taskbar.Mouseover) Data.TMouseInTaskbar += Elapsed;

            bool MouseDown = Control.MouseButtons != MouseButtons.None;
            foreach (KeyValuePair<ShellIntegrationInterface.TaskbarItem, BinSession> Bin in OpenBins)
            {
                if (!Bin.Key.GetAllPopups().Exists(Popup => Popup.Bounds.Contains(Control.MousePosition))) continue;
                Bin.Value.MouseIn += Elapsed;
                Data.TMouseInBin += Elapsed;
                if (MouseDown && !WasMouseDown)
                {
                    Bin.Value.Clicked = true;
                    Data.NBinClicks++;
                }
            }
            WasMouseDown = MouseDown;
        }

        private static void BinOpened(ShellIntegrationInterface.TaskbarItem Item)
        {
            OpenBins[Item] = new BinSession();
            TodaysData.NBinsOpened++;
        }

        private static void BinClosed(ShellIntegrationInterface.TaskbarItem Item)
        {
            BinSession Bin;
            if (!OpenBins.TryGetValue(Item, out Bin)) return;
            OpenBins.Remove(Item);

            UsageData Data = TodaysData;
            uint Open = (uint)Bin.Open.ElapsedMilliseconds;
            Data.TAnyBinOpen += Open;
            if (Open >= MinTime)
            {
                Data.NBinsOpened_OpenForMinTime++;
                Data.TAnyBinOpen_OpenForMinTime += Open;
            }
            if (Bin.MouseIn >= MinTime)
            {
                Data.NBinsOpened_HoverForMinTime++;
                Data.TAnyBinOpen_HoverForMinTime += Open;
                Data.TMouseInBin_HoverForMinTime += Bin.MouseIn;
            }
            if (Bin.MouseIn > 0)
            {
                Data.NBinsOpened_ResultMouseover++;
                Data.TAnyBinOpen_ResultMouseover += Open;
            }
            if (Bin.Clicked)
            {
                Data.NBinsOpened_ResultClick++;
                Data.TAnyBinOpen_ResultClick += Open;
                Data.TMouseInBin_ResultClick += Bin.MouseIn;
            }
        }
    }
}
