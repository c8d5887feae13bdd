/*
 * Shows an update notice beside the taskbar, inside a GlassBubbleWindowWrapper, either as an image
 * with clickable button regions or as an embedded web page. Clicks on the image are mapped to
 * commands by HitTestImage and carried out by HandleCommand, which records the user's choice in
 * UpdateQuestionResult and fades the wrapper out. "View changes" fades out, swaps in a history
 * image with a text box above it, and fades back in. In web page mode, page script reaches the
 * window through a WebBrowserScripts object.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Runtime.InteropServices;
using TaskbarDockUI.Controls;
using TaskbarDock;

namespace TaskbarDockUI.Services {
    /// <summary>
    /// Popup window whose content is the inherited image, or a WebBrowser when UpdateData describes
    /// a usable web page.
    /// </summary>
    class UpdateWindow : ImageWindow {
        /// <summary>
        /// Glass border window that positions, fades and closes this popup; every command closes
        /// through it.
        /// </summary>
        GlassBubbleWindowWrapper Wrapper;

        /// <summary>
        /// Update details supplied by the caller; History is read later when the change list is
        /// shown.
        /// </summary>
        UpdateData Data;

        /// <summary>
        /// Feature and flag values for CoInternetSetFeatureEnabled; MuteWebBrowser passes the
        /// navigation-sounds feature with the process-wide flag.
        /// </summary>
        const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
        const int SET_FEATURE_ON_THREAD = 0x00000001;
        const int SET_FEATURE_ON_PROCESS = 0x00000002;
        const int SET_FEATURE_IN_REGISTRY = 0x00000004;
        const int SET_FEATURE_ON_THREAD_LOCALMACHINE = 0x00000008;
        const int SET_FEATURE_ON_THREAD_INTRANET = 0x00000010;
        const int SET_FEATURE_ON_THREAD_TRUSTED = 0x00000020;
        const int SET_FEATURE_ON_THREAD_INTERNET = 0x00000040;
        const int SET_FEATURE_ON_THREAD_RESTRICTED = 0x00000080;

        /// <summary>
        /// Any failure of this call is swallowed by the catch in MuteWebBrowser.
        /// </summary>
        [DllImport(@"urlmon.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Error)]
        static extern int CoInternetSetFeatureEnabled(
            int FeatureEntry,
            [MarshalAs(UnmanagedType.U4)] int dwFlags,
            bool fEnable);

        /// <summary>
        /// Starts from the downloaded-update image; an empty AutomaticDownloadUrl switches to the
        /// web-link image instead.
        /// </summary>
        public UpdateWindow(UpdateData Data) : base(Properties.Resources.UpdateDownloaded) {
            this.Data = Data;

            if (Data.AutomaticDownloadUrl == "") base.SetImage(Properties.Resources.UpdateWebLink);

            // The image size is the default; it is replaced only when a web page URL is present
            // and both page dimensions exceed 1, so a 1x300 page size keeps the image layout.
            DesiredPopupSize = base.ImageSize;

            // If theres a webpage
            if (Data.WebpageUrl != "" && Data.WebpageSize.Width > 1 && Data.WebpageSize.Height > 1) {
                // Each page dimension is passed through CounteractDPIRound before becoming the
                // popup size.
                DesiredPopupSize = new Size(TaskbarDock.Utils.CounteractDPIRound(Data.WebpageSize.Width), TaskbarDock.Utils.CounteractDPIRound(Data.WebpageSize.Height));
                // Sounds are disabled for the whole process before the first navigation begins.
                MuteWebBrowser();
                IsWebpage = true;
                // Show a webpage in an ->open<- web browser.
                var webBrowser = new System.Windows.Controls.WebBrowser();
                // Lets script on the page call the public methods of WebBrowserScripts through
                // window.external.
                webBrowser.ObjectForScripting = new WebBrowserScripts(this);
                webBrowser.Navigate(new Uri(Data.WebpageUrl));
                base.Content = webBrowser;
                // Opaque white with transparency off, because a WPF WebBrowser is not drawn inside
                // a window that allows transparency.
                base.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                base.AllowsTransparency = false;
            }

            // The window is placed at the origin here; the wrapper computes the real position.
            Top = 0;
            Left = 0;
            Width = DesiredPopupSize.Width;
            Height = DesiredPopupSize.Height;

            // Setup the glass bubble border wrapper
            RenvaVex.Common.Win32.Rect TaskbarArea = new RenvaVex.Common.Win32.Rect();
            // Reads the screen rectangle of the taskbar window to anchor the flyout.
            RenvaVex.Common.Win32.GetWindowRect(RenvaVex.Common.Win32.FindWindow("Shell_TrayWnd", null), ref TaskbarArea);

            System.Drawing.Rectangle TaskbarBounds = System.Drawing.Rectangle.FromLTRB(TaskbarArea.left, TaskbarArea.top, TaskbarArea.right, TaskbarArea.bottom);

            // This prevents mouse input (bubble wrapper section) from bouncing of the taskbar
            if (TaskbarBounds.Width > TaskbarBounds.Height) {
                TaskbarBounds.X = TaskbarBounds.Right - 10;
                TaskbarBounds.Width = 10;
            } else {
                TaskbarBounds.Y = TaskbarBounds.Bottom - 10;
                TaskbarBounds.Height = 10;
            }

            // Show and position the wrapper
            Wrapper = new GlassBubbleWindowWrapper(this);
            Wrapper.EdgeBuffer = -5;
            Wrapper.EdgeOffset = -5;
            // Only web content asks the wrapper to overcompensate for DPI.
            Wrapper.OvercompensateForDPI = Content is System.Windows.Controls.WebBrowser;
            Wrapper.SetFlyoutInfo(TaskbarDock.ShellIntegrationInterface.Taskbar.FlyoutDirection, PopupAlignment.FixBiasTowardsTop, TaskbarBounds, false);
            Wrapper.ShowInnerFrame = IsWebpage;
            Wrapper.IsResizable = false;
            // Called after all wrapper settings so the first placement uses them.
            Wrapper.UpdateSizePosition();

                // Fades in on the next timer tick; after 200 ms and again 400 ms later the size is
                // reapplied, with Width first set one pixel smaller so assigning the same value
                // still counts as a change.
                TaskbarDock.Utils.QuickTimer(1, delegate { Wrapper.FadeIn(); });
                TaskbarDock.Utils.QuickTimer(200, delegate { Width = DesiredPopupSize.Width - 1; Width = DesiredPopupSize.Width; Height = DesiredPopupSize.Height; TaskbarDock.Utils.QuickTimer(400, delegate { Width = DesiredPopupSize.Width - 1; Width = DesiredPopupSize.Width; Height = DesiredPopupSize.Height; }); });

            if (IsWebpage) {
                base.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                base.AllowsTransparency = false;
            }

            // Only image content gets hit-test handlers; a web page handles its own clicks.
            if (base.Content != null)
                if (base.Content is System.Windows.Controls.Image) {
                    ((System.Windows.Controls.Image)base.Content).MouseMove += new MouseEventHandler(UpdateWindow_MouseMove);
                    ((System.Windows.Controls.Image)base.Content).MouseDown += new MouseButtonEventHandler(UpdateWindow_MouseDown);
                }
        }

        /// <summary>
        /// Target size read by the delayed resize timers, so later changes to it are picked up by
        /// any timers still pending.
        /// </summary>
        public Size DesiredPopupSize = new Size();

        /// <summary>
        /// Commands a click can produce; Later and Skip come from the menu in the normal layout and
        /// from direct buttons in the history layout.
        /// </summary>
        enum HitTestResult {
            None,
            Update,
            Later,
            Skip,
            LaterSkipMenu,
            ViewChanges,
        }

        /// <summary>
        /// Button rectangles in ImageControl coordinates; the normal layout has its buttons at y 53
        /// to 78, the history layout at y 2 to 27. For example (20,60) is Update normally, and
        /// (130,10) is Later while history is shown. Web pages always give None.
        /// </summary>
        HitTestResult HitTestImage(Point pt) {
            if (IsWebpage) return HitTestResult.None;
            if (IsShowingHistory) {
                if (new Rect(14,2,88,25).Contains(pt)) return HitTestResult.Update;
                if (new Rect(121+0,2,44,25).Contains(pt)) return HitTestResult.Later;
                if (new Rect(121 + 61, 2, 38, 25).Contains(pt)) return HitTestResult.Skip;
            } else {
                if (new Rect(7,53,54,25).Contains(pt)) return HitTestResult.Update;
                if (new Rect(63 + 7,53,104,25).Contains(pt)) return HitTestResult.ViewChanges;
                if (new Rect(175 + 6,53,44,25).Contains(pt)) return HitTestResult.LaterSkipMenu;
            }
            return HitTestResult.None;
        }

        /// <summary>
        /// True after Update, false after a confirmed Skip, null if the popup closed any other way.
        /// </summary>
        public Nullable<bool> UpdateQuestionResult = null;

        private void UpdateWindow_MouseDown(object sender, MouseButtonEventArgs e) {
            var HitTestResult = HitTestImage(e.GetPosition(ImageControl));
            HandleCommand(HitTestResult);
        }

        void HandleCommand(HitTestResult Command) {
            switch (Command) {
                case HitTestResult.Update:
                    // OK
                    UpdateQuestionResult = true;
                    Wrapper.FadeOutAndClose();
                    break;
                case HitTestResult.ViewChanges:
                    // Keeps the wrapper alive through the fade out and shows the history once the
                    // fade completes.
                    Wrapper.AlwaysVisible = true;
                    Wrapper.FadeOutComplete += new Action(Wrapper_FadeBackIn);
                    Wrapper.FadeOut();
                    break;
                case HitTestResult.LaterSkipMenu:
                    // Context menu
                    // Build menu
                    var ContextMenu = new System.Windows.Forms.ContextMenu();

                    // A hidden 1x1 form placed far off screen and shown without activation serves
                    // as the menu's owner.
                    var MenuTarget = new System.Windows.Forms.Form();
                    MenuTarget.ShowInTaskbar = false;
                    MenuTarget.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                    MenuTarget.Width = 1;
                    MenuTarget.Height = 1;
                    MenuTarget.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                    MenuTarget.CreateControl();
                    MenuTarget.Left = -10000;
                    MenuTarget.Top = -10000;
                    RenvaVex.Common.Win32.ShowWindow(MenuTarget.Handle, RenvaVex.Common.Win32.SW_SHOWNOACTIVATE);

                    var InputPoint = new RenvaVex.Common.Win32.Point();
                    RenvaVex.Common.Win32.GetCursorPos(ref InputPoint);

                    // Screen point near the left edge of the Later/Skip button's top, where the
                    // menu opens upward.
                    var MenuAnchor = base.PointToScreen(new Point(186, 53));

                    System.Windows.Forms.ToolStripDropDownMenu DropDownMenu = new System.Windows.Forms.ToolStripDropDownMenu();
                    // Menu entries re-enter HandleCommand with Skip or Later, so both go through
                    // the same paths as the direct buttons.
                    DropDownMenu.Items.Add("Skip this update", null, delegate(object sender, EventArgs e) { HandleCommand(HitTestResult.Skip); });
                    DropDownMenu.Items.Add("Ask again tomorrow", null, delegate(object sender, EventArgs e) { HandleCommand(HitTestResult.Later); });
                    // Subtracting the form's offset turns the anchor back into form-relative
                    // coordinates; with the form at -10000 and an anchor at 1700, X becomes 11700.
                    DropDownMenu.Show(MenuTarget, new System.Drawing.Point((int)(-MenuTarget.Left + MenuAnchor.X), (int)(-MenuTarget.Top + MenuAnchor.Y)), System.Windows.Forms.ToolStripDropDownDirection.AboveRight);
                    MenuTarget.Close();
                    break;
                case HitTestResult.Later:
                    // Skip Later
                    Wrapper.FadeOutAndClose();
                    break;
                case HitTestResult.Skip:
                    // Skip Later
                    if (System.Windows.MessageBox.Show("Are you sure you want to skip this update?\nYou will not be notified until there is another new version available.", "Ignore update?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    UpdateQuestionResult = false;
                    Wrapper.FadeOutAndClose();
                    break;
            }
        }

        public bool IsWebpage = false;
        /// <summary>
        /// Switches HitTestImage to the history layout's button rectangles.
        /// </summary>
        public bool IsShowingHistory = false;

        /// <summary>
        /// Runs once the wrapper finishes fading out: it puts the existing Image control in the
        /// bottom row of a two-row grid and the history text in the top row, then fades back in.
        /// </summary>
        void Wrapper_FadeBackIn() {
            try {
                base.SetImage(Properties.Resources.UpdateHistory);
                IsShowingHistory = true;

                // The Image control is taken before Content is replaced by the grid.
                var ImgControl = ((System.Windows.Controls.Image)Content);
                var ParentContainer = new System.Windows.Controls.Grid();
                Content = ParentContainer;

                // A fixed height of 200, so with a 30 pixel image the text row gets 170.
                DesiredPopupSize = new Size((int)ImageSize.Width, 200);
                Height = DesiredPopupSize.Height;

                ParentContainer.IsHitTestVisible = true;
                ImgControl.IsHitTestVisible = true;


                ParentContainer.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                ParentContainer.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
                ParentContainer.RowDefinitions[0].Height = new GridLength(Height - ImageSize.Height);
                ParentContainer.RowDefinitions[1].Height = new GridLength(ImageSize.Height);
                var ScrollSpace = new System.Windows.Controls.Border();
                ScrollSpace.Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255));
                ScrollSpace.CornerRadius = new CornerRadius(4);
                ScrollSpace.Margin = new Thickness(0, 0, 0, 2);
                var TextBox = new System.Windows.Controls.TextBox();
                TextBox.Text = Data.History;
                TextBox.Cursor = Cursors.Arrow;
                TextBox.IsReadOnly = true;
                TextBox.BorderThickness = new Thickness(0);
                TextBox.TextWrapping = TextWrapping.Wrap;
                TextBox.Margin = new Thickness(2,2,2,2);
                TextBox.Background = new SolidColorBrush(Colors.Transparent);
                TextBox.Foreground = new SolidColorBrush(Colors.Black);
                TextBox.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled;
                TextBox.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                System.Windows.Controls.Grid.SetRow(ImgControl, 1);
                System.Windows.Controls.Grid.SetRow(ScrollSpace, 0);
                ScrollSpace.Child = TextBox;
                ParentContainer.Children.Add(ImgControl);
                ParentContainer.Children.Add(ScrollSpace);
                ImgControl.MouseMove += new MouseEventHandler(UpdateWindow_MouseMove);
                ImgControl.MouseDown += new MouseButtonEventHandler(UpdateWindow_MouseDown);


            } catch { // Non fatal
            }
            // Unsubscribed so that later fade outs, such as the final close, do not rebuild the
            // history view.
            Wrapper.FadeOutComplete -= Wrapper_FadeBackIn;
            Wrapper.FadeIn();

            // Reapplies the size at 400, 1000 and 1400 ms using the same one-pixel nudge.
            TaskbarDock.Utils.QuickTimer(400, delegate { Width = DesiredPopupSize.Width - 1; Width = DesiredPopupSize.Width; Height = DesiredPopupSize.Height; });
            TaskbarDock.Utils.QuickTimer(1000, delegate { Width = DesiredPopupSize.Width - 1; Width = DesiredPopupSize.Width; Height = DesiredPopupSize.Height; TaskbarDock.Utils.QuickTimer(400, delegate { Width = DesiredPopupSize.Width - 1; Width = DesiredPopupSize.Width; Height = DesiredPopupSize.Height; }); });
        }

        /// <summary>
        /// Cursor changes happen only when the hover state flips, not on every move.
        /// </summary>
        bool MouseOverLinkLast = false;

        private void UpdateWindow_MouseMove(object sender, MouseEventArgs e) {
            var Loc = e.GetPosition(ImageControl);
            bool MouseOverLink = HitTestImage(Loc) != HitTestResult.None;
            if (MouseOverLink != MouseOverLinkLast) {
                MouseOverLinkLast = MouseOverLink;
                if (MouseOverLink) Cursor = Cursors.Hand;
                else Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Errors, such as a failed load of urlmon.dll, are swallowed, and the page is shown with
        /// sounds on.
        /// </summary>
        void MuteWebBrowser() {
            try {
                CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);
            } catch {

            }
        }
    }

    /// <summary>
    /// The managed class that will handle interop with the script code.
    /// </summary>
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public class WebBrowserScripts : IWebBrowserScripts {
        /// <summary>
        /// Popup that Close and DoMessageBox act on.
        /// </summary>
        private UpdateWindow _ParentDialog;

        /// <summary>
        /// Sets the parent dialog. This is required in order for the dialog to 
        /// be closed from the script code.
        /// </summary>
        /// <param name="ParentDialog">The parent dialog.</param>
        internal WebBrowserScripts(UpdateWindow ParentDialog) {
            // Store a refernece to the Dialog class.
            _ParentDialog = ParentDialog;
        }

        public void DoMessageBox(string text, string title) {
            // Message box owned by the popup, so it stays in front of it.
            System.Windows.MessageBox.Show(_ParentDialog, text, title);
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close() {
            if (_ParentDialog != null)
                _ParentDialog.Close();
        }

        public bool OpenNewWebpage(string Page) {
            if (!Page.ToLower().StartsWith("http://") && !Page.ToLower().StartsWith("https://")) return false;

            bool Success = false;
            try {
                // Opens the URL with the system's default handler; the popup closes only if this
                // succeeds.
                System.Diagnostics.Process.Start(Page);
                Success = true;
            } catch {
            }
            if (Success) Close();
            return Success;
        }

        public int GetBuildNumber() {
            // Build number exposed so the page can compare it with available versions.
            return BinsVersion.BUILD;
        }

        public void NeverTellMeAgain() {
            // Turns off automatic update checks without changing UpdateQuestionResult.
            Settings.AutoCheckForUpdates = false;
        }
    }
}
