/*
 * Runs the notification-area icon for the taskbar dock as a hidden form. It builds and rebuilds
 * the icon's context menu from the activation state and settings. It turns a left click into
 * either opening the menu or part of a double-click that opens settings. It answers registered
 * window messages from other windows. A polling timer watches the shell's taskbar window and shuts
 * the process down when the taskbar window it first found is gone or has changed. Both shutdown
 * paths save usage stats, stop extensions and call Application.Exit, and kill the process if any
 * of that throws.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;
using RenvaVex.Common;
using TaskbarDock;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// The form stays hidden and exists so that it has a window handle to receive the registered
    /// messages handled in WndProc.
    /// </summary>
    public class TrayIcon : Form
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "Form1";
        }

        #endregion

        /// <summary>
        /// Records whether the last menu build was the Ctrl+Shift variant, so that MouseDown
        /// rebuilds only when the modifier state differs from the last build.
        /// </summary>
        private bool LastMenuTypeWasAdvanced = false;
        /// <summary>
        /// Created on the first qualifying left click and reused for every later click.
        /// </summary>
        private System.Windows.Forms.Timer LClickDelay = null;

        /// <summary>
        /// Set by the double-click handler; until then it holds DateTime.MinValue, so the click
        /// timer's one-second test fails and the menu opens.
        /// </summary>
        DateTime DoubleClickTime;
        private NotifyIcon SystrayIcon;

        public TrayIcon()
            : base()
        {
            this.InitializeComponent();
            // Reading Handle forces the window handle to be created here, so the property is
            // attached and messages can arrive before the form is ever shown.
            Win32.SetProp(this.Handle, "TaskbarDockUI.TrayIcon", (IntPtr)1);

            SystrayIcon = new NotifyIcon();
            SystrayIcon.Text = "Bins v" + BinsVersion.Version;
            SystrayIcon.Icon = global::TaskbarDockUI.Services.Properties.Resources.BinsSmall;

            this.BuildSystrayMenu(false);
            // The menu is rebuilt whenever the taskbar item's readiness changes, so the
            // activation-dependent items stay current.
            ShellIntegrationInterface.TaskbarItem.IsReadyChanged += () => { this.BuildSystrayMenu(false); };
            SystrayIcon.MouseDown += new MouseEventHandler(this.SystrayIcon_MouseDown);
            SystrayIcon.MouseClick += new MouseEventHandler(this.SystrayIcon_MouseClick);

            // The icon starts hidden and is shown once after 2.5 seconds, or after 10 ms in
            // no-hooks mode; the timer stops itself so this runs only once.
            Timer quicktimer = new Timer();
			quicktimer.Tick += (sender, e) =>
			{
				quicktimer.Stop();
				this.SystrayIcon.Visible = true;
			};
            quicktimer.Interval = 2500;
            if (Program.NoHooksMode) quicktimer.Interval = 10;
            quicktimer.Start();

            // Captured by the exit timer's closure, so the first taskbar handle found is
            // remembered across ticks.
            IntPtr TaskbarTiedTo = IntPtr.Zero;

            // Polls every 500 ms. For example, with handle A found on the first tick, later ticks
            // return while FindWindow still gives A. A tick that gets zero or a different handle B
            // stops the timer and exits. If no taskbar has ever been found, ticks keep waiting.
            Timer exittimer = new Timer();
            exittimer.Tick += delegate(object sender, EventArgs e)
            {
                //Check to see if the new main taskbar window still exists
                IntPtr tb = Win32.FindWindow("Shell_TrayWnd", "");
                if (tb != IntPtr.Zero)
                {
                    if (TaskbarTiedTo == IntPtr.Zero) TaskbarTiedTo = tb;
                    if (TaskbarTiedTo == tb) return;
                }
                if (TaskbarTiedTo == IntPtr.Zero) return;

                exittimer.Stop();
				try
				{
					UsageStatsService.SaveTodaysData();
                    Program.DisableTaskbarRearrangeOnShutdown = false;
                    ExtensionsManager.Stop();
					Application.Exit();
				}
				catch
				{ Process.GetCurrentProcess().Kill(); }
            };
			exittimer.Interval = 500;
			exittimer.Start();

            // Before activation a double-click only queues the activation prompt; afterwards it
            // stamps DoubleClickTime, which stops the pending single-click timer from opening the
            // menu, and launches settings.
            SystrayIcon.DoubleClick += delegate
            {
                if (!Activation.Activation.IsReady)
                {
                    ShellIntegrationInterface.BeginInvokeUI(new MethodInvoker(() =>
                    {
                        Activation.Activation.DoActivationPrompt();
                    }));
                }
                else
                {
                    this.DoubleClickTime = DateTime.Now;
                    TrayIcon.StartSettings();
                }
            };

            // Exposes a hook that hides the icon; any exception from hiding it is swallowed.
            TaskbarDock.Error.RelaunchHideTrayIcon = delegate
            {
                try { this.SystrayIcon.Visible = false; }
                catch { }
            };
        }

        /// <summary>
        /// Exactly Ctrl+Shift, with no other modifiers, selects the advanced build. A change of
        /// mode rebuilds and returns at once.
        /// </summary>
        void SystrayIcon_MouseDown(object sender, MouseEventArgs e)
        {
            bool advanced = Control.ModifierKeys == (Keys.Shift | Keys.Control);
            if (LastMenuTypeWasAdvanced != advanced)
            {
                LastMenuTypeWasAdvanced = advanced;
                BuildSystrayMenu(advanced);
                return;
            }

            // Also rebuilds after the special-treatment period has ended, so the items added
            // during it are dropped.
            if (Activation.Activation.GaveUserSpecialTreatmentOnce && !Activation.Activation.GivingUserSpecialTreatment)
                BuildSystrayMenu(advanced);
        }

        /// <summary>
        /// Only left clicks after activation are handled here. Before activation a left click does
        /// nothing in this method.
        /// </summary>
        void SystrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && Activation.Activation.IsReady) //This code simulates a double click. Single click will pop a right-click menu
            {
                if (LClickDelay == null)
                {
                    LClickDelay = new System.Windows.Forms.Timer();
                    LClickDelay.Interval = 150;
                    LClickDelay.Tick += delegate
                    {
                        LClickDelay.Enabled = false;
                        // A double-click within the last second means settings were already
                        // launched, so the menu is not shown.
                        if ((DateTime.Now - DoubleClickTime).TotalSeconds <= 1)
                        {
                            //This fires when a double click has been issued
                        }
                        else
                        {
                            try //This fires when it's just a single click, open the menu
                            {
                                // NotifyIcon has no public way to open its context menu, so its
                                // non-public ShowContextMenu method is called by reflection;
                                // failures are ignored.
                                typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance 
                                    | System.Reflection.BindingFlags.NonPublic).Invoke(this.SystrayIcon, null);
                            }
                            catch { }
                        }
                    };
                }

                // Toggling Enabled off and on restarts the 150 ms countdown, so rapid clicks
                // produce a single tick after the last one.
                LClickDelay.Enabled = false;
                LClickDelay.Enabled = true;
            }
        }

        /// <summary>
        /// Launches the settings executable from the application's own folder; if the start fails,
        /// nothing is reported.
        /// </summary>
        private static void StartSettings()
        {
            try
            {
                Process.Start(Path.Combine(TaskbarDock.Utils.CurrentFolder, "BinsSettings.exe"));
            }
            catch { }
        }

        /// <summary>
        /// RegisterWindowMessage returns the same ID for the same string in every process, so other
        /// windows can send these actions to this form.
        /// </summary>
        static int TDN_PINBINNEDLINKS = Win32.RegisterWindowMessage("TaskbarDock.Action::PinBinnedLinks");
        static int TDN_UNPINBINNEDLINKS = Win32.RegisterWindowMessage("TaskbarDock.Action::UnPinBinnedLinks");
        static int TDN_ISREADY = Win32.RegisterWindowMessage("TaskbarDock::IsReady");

        protected override void WndProc(ref Message m)
        {
            // Replies 0 when the taskbar item is ready. Otherwise it replies 2 and queues the
            // readiness dialog without waiting for it.
            if (m.Msg == TDN_ISREADY)
            {
                m.Result = (IntPtr)0;
                if (!ShellIntegrationInterface.TaskbarItem.IsReady)
                {
                    m.Result = (IntPtr)2;
                    ShellIntegrationInterface.BeginInvokeUI(new MethodInvoker(() =>
                    {
                        ShellIntegrationInterface.TaskbarItem.CallIsReadyDialog();
                    }));
                }
            }
            else if (m.Msg == TDN_PINBINNEDLINKS || m.Msg == TDN_UNPINBINNEDLINKS)
            {
                int msg = m.Msg;
                bool success = false;
                // success is set at the start of the delegate, so the reply is 1 only if the
                // delegate had started by the time InvokeUI returned, and 0 otherwise.
                ShellIntegrationInterface.InvokeUI(new MethodInvoker(() =>
                {
                    success = true;
                    if (msg == TDN_PINBINNEDLINKS) Program.PinBinnedLinks();
                    if (msg == TDN_UNPINBINNEDLINKS) Program.UnPinBinnedLinks();
                }));

                m.Result = IntPtr.Zero;
                if (success) m.Result = (IntPtr)1;
            }
            else
            {
                // This private message triggers the exit sequence without confirmation, and the
                // message still goes on to the base handler.
                if (m.Msg == Win32.WM_USER + 321) Exit();
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Any attempt to show the form is reversed straight away, and the base notification is
        /// skipped for that change.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (this.Visible)
            {
                this.Visible = false;
                return;
            }
            base.OnVisibleChanged(e);
        }

        #region Exit process
        /// <summary>
        /// Unlike the menu's exit item, this method asks no question. It hides the icon and saves
        /// stats at once, then defers the shutdown itself.
        /// </summary>
        private void Exit()
        {
            this.SystrayIcon.Visible = false;
            UsageStatsService.SaveTodaysData();

            // The global atom and the broadcast let other windows see that the dock is disabled
            // and that binned items changed.
            Win32.GlobalAddAtom("TaskbarDock::Disabled");
            Win32.PostMessage(Win32.HWND_BROADCAST, Win32.RegisterWindowMessage("TaskbarDock.AppIntegration::BinnedItemsChanged"), IntPtr.Zero, IntPtr.Zero);

            // The shutdown runs 2 seconds later, which leaves time for the broadcast to be handled
            // before extensions stop and the application exits.
            Timer quicktimer = new Timer();
            quicktimer.Tick += delegate
            {
                quicktimer.Stop();
                try
                {
                    ExtensionsManager.Stop();
                    Application.Exit();
                }
                catch
                { Process.GetCurrentProcess().Kill(); }
            };
            quicktimer.Interval = 2000;
            quicktimer.Start();
        }
        #endregion

        /// <summary>
        /// Before activation the menu holds only the purchase and unlock items. After activation it
        /// lists, in order, optional purchase and unlock items with a separator, then Help &amp;
        /// Support, Updates, Settings, a separator and Exit.
        /// </summary>
        private void BuildSystrayMenu(bool ShowExtraOptions)
        {
            MenuItem EnableBetaVers = null;
            // Every call replaces the whole context menu, disposing the previous one. No items carry
            // over from the previous build.
            if (this.SystrayIcon.ContextMenu != null) this.SystrayIcon.ContextMenu.Dispose();
            this.SystrayIcon.ContextMenu = new ContextMenu();

            //Build activation menu items
            if (!Activation.Activation.IsReady)
            {
                // The purchase item appears only for beta testers with an empty serial number; the
                // unlock item is always added in this branch.
                if (Activation.Activation.IsBetaTester && Settings.SerialNumber == "")
                    this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Purchase Bins", (s, ee) =>
                        {
                            try { Process.Start("http://www.product-vendor.example/Bins/?ref=inapp"); }
                            catch { MessageBox.Show(this, "Please visit http://www.product-vendor.example/bins to purchase Bins.\n\nThank you for your interest!", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                        }));
                this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Unlock this copy of Bins", (s, ee) =>
                    {
                        ShellIntegrationInterface.BeginInvokeUI(new MethodInvoker(() =>
                        {
                            Activation.Activation.DoActivationPrompt();
                        }));
                    }));
            }
            else
            {
                // During special treatment, the purchase and unlock items are offered again unless
                // VerifyVerificationCode succeeds.
                if (Activation.Activation.GivingUserSpecialTreatment && !Activation.Activation.VerifyVerificationCode())
                {
                    if (Settings.SerialNumber == "")
                        this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Purchase Bins", (s, ee) =>
                        {
                            try { Process.Start("http://www.product-vendor.example/Bins/?ref=inapp"); }
                            catch { MessageBox.Show(this, "Please visit http://www.product-vendor.example/bins to purchase Bins.\n\nThank you for your interest!", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                        }));
                    this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Unlock this copy of Bins", (s, ee) =>
                   {
                       ShellIntegrationInterface.BeginInvokeUI(new MethodInvoker(() =>
                       {
                           Activation.Activation.DoActivationPrompt();
                       }));
                   }));
                    this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("-"));
                }

                //Build help and support submenu
                this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Help && Support"));
                // Count - 1 indexes the top-level item just added, so each submenu entry lands
                // under "Help && Support" until the next top-level Add.
                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("Frequently asked questions",
                    (s, ee) =>
                    {
                        try { Process.Start("http://www.product-vendor.example/bins/faq.aspx?inapp"); }
                        catch { MessageBox.Show("Unable to open web browser."); }
                    }));

                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("-"));
                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("Share your feedback",
                    (s, ee) =>
                    {
                        try { Process.Start("http://feedback.product-vendor.example?inapp"); }
                        catch { MessageBox.Show("Unable to open web browser."); }
                    }));

                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("Debug information",
                    (s, ee) =>
                    {
                        // Opens the Error folder under the app-data directory. A missing folder,
                        // or a failed attempt to open it, leads to the same message.
                        string dirError = System.IO.Path.Combine(TaskbarDock.Constants.Directories.BinnyAppData, "Error");

                        try
                        {
                            if (!System.IO.Directory.Exists(dirError))
                                dirError = "";
                            else
                                System.Diagnostics.Process.Start(dirError);
                        }
                        catch
                        { dirError = ""; }

                        if (dirError == "")
                            MessageBox.Show("Debug information folder does not exist");
                    }));

                //Build Check for Updates submenu
                this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Updates"));
                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("Check for updates now",
                    (s, ee) =>
                    {
                        UpdateChecking.PerformUpdateCheck(true);
                    }));
                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("-"));
                EnableBetaVers = null;
                // The returned item is kept so the click handler can update its check mark. The
                // closure reads the variable only when clicked, after this assignment has run.
                EnableBetaVers = this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add("Enable beta versions",
                    (s, ee) =>
                    {
                        // Confirmation is asked only when betas are being turned on; turning them
                        // off happens without a prompt.
                        if (!Settings.UseBetas)
                            if (MessageBox.Show("Updates to Beta versions of this software may come more frequently and may have features " +
                            "that are less fully tested. However enabling Beta versions will give you the latest features the soonest, " +
                            "and is the most helpful for the product's development.\n\nContinue?", "Bins: Enable Betas",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                        // Flips the setting and mirrors it on the check mark.
                        Settings.UseBetas = !Settings.UseBetas;
                        EnableBetaVers.Checked = Settings.UseBetas;
                        // Clears the recorded update-check times and the skipped update, and turns
                        // automatic checking back on.
                        Settings.LastSuccessfulUpdateCheck = DateTime.MinValue;
                        Settings.LastUpdateCheck = DateTime.MinValue;
                        Settings.LastSkippedUpdate = 0;
                        Settings.AutoCheckForUpdates = true;
                    });
                // Sets the initial check mark from the stored setting at every rebuild.
                EnableBetaVers.Checked = Settings.UseBetas;
                this.SystrayIcon.ContextMenu.MenuItems[this.SystrayIcon.ContextMenu.MenuItems.Count - 1].MenuItems.Add(new MenuItem("Show history",
                    (s, ee) =>
                    {
                        UpdateChecking.ShowHistory();
                    }));

                //Build Settings submenu
                this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Settings", (s, ee) => { TrayIcon.StartSettings(); }));

                this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("-"));
                // Exit asks for confirmation first; declining leaves everything running.
                this.SystrayIcon.ContextMenu.MenuItems.Add(new MenuItem("Exit Bins", (s, ee) =>
                {
                    if (MessageBox.Show(this, "Please note, Binned icons will not appear in the taskbar while disabled.\n\nAre you sure you want to exit Bins?",
                        "Bins - Confirm Exit", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    this.Exit();
                }));
            }
        }
    }
}
