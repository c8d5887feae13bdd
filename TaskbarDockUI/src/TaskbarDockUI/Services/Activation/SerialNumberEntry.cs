/*
 * Collects an unlock code or serial number in a dialog and activates the program with it. An entry
 * the Activation class already accepts as a verification code is saved locally with no network
 * call. Otherwise the entry must be a 16-character hex serial with a matching checksum, and it is
 * sent to the activation server on a background thread. That thread tries a direct HTTP request
 * first, then the hidden WebBrowser, and then posts the result back to the UI thread. The
 * SNVerifying field marks the request in flight: while it is set, a second request and closing the
 * form are both blocked. As the user types, the text box is reformatted into dash-separated groups
 * of four.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;
using System.Net.Cache;
using System.Threading;
using System.Diagnostics;
using TaskbarDock;
using TaskbarDockUI.Controls;

namespace TaskbarDockUI.Services.Activation
{
	public class SerialNumberEntry : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button ActivateBtn;
		private System.Windows.Forms.Button GoBackBtn;
		private System.Windows.Forms.TextBox SerialNumberBox;
		private System.Windows.Forms.LinkLabel LostSerialNumber;
		/// <summary>
		/// Hidden fallback used to fetch the verification response; its location puts it to the
		/// right of the 406-pixel-wide client area, so it is never seen.
		/// </summary>
		private System.Windows.Forms.WebBrowser webBrowser1;

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Lets an urlmon feature be switched on or off for this thread or the whole process;
		/// MuteWebBrowser uses it to turn off navigation sounds.
		/// </summary>
		[DllImport("urlmon.dll")]
		[return: MarshalAs(UnmanagedType.Error)]
		static extern int CoInternetSetFeatureEnabled(int FeatureEntry,
		[MarshalAs(UnmanagedType.U4)] int dwFlags, bool fEnable);

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout; AcceptButton and CancelButton map Enter to Unlock and Escape to
		/// Cancel, and the Cancel button's DialogResult makes ShowDialog return Cancel.
		/// </summary>
		private void InitializeComponent()
		{
                this.label2 = new System.Windows.Forms.Label();
                this.label1 = new System.Windows.Forms.Label();
                this.ActivateBtn = new System.Windows.Forms.Button();
                this.GoBackBtn = new System.Windows.Forms.Button();
                this.SerialNumberBox = new System.Windows.Forms.TextBox();
                this.LostSerialNumber = new System.Windows.Forms.LinkLabel();
                this.webBrowser1 = new System.Windows.Forms.WebBrowser();
                this.SuspendLayout();
                // 
                // label2
                // 
                this.label2.AutoSize = true;
                this.label2.Location = new System.Drawing.Point(6, 31);
                this.label2.Name = "label2";
                this.label2.Size = new System.Drawing.Size(353, 15);
                this.label2.TabIndex = 4;
                this.label2.Text = "Please enter your unlock-code below to unlock your copy of Bins";
                // 
                // label1
                // 
                this.label1.AutoSize = true;
                this.label1.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                this.label1.ForeColor = System.Drawing.Color.Navy;
                this.label1.Location = new System.Drawing.Point(4, 7);
                this.label1.Name = "label1";
                this.label1.Size = new System.Drawing.Size(305, 20);
                this.label1.TabIndex = 5;
                this.label1.Text = "Thank you for supporting Bins\' development!";
                // 
                // ActivateBtn
                // 
                this.ActivateBtn.Location = new System.Drawing.Point(307, 86);
                this.ActivateBtn.Name = "ActivateBtn";
                this.ActivateBtn.Size = new System.Drawing.Size(87, 25);
                this.ActivateBtn.TabIndex = 1;
                this.ActivateBtn.Text = "Unlock";
                this.ActivateBtn.UseVisualStyleBackColor = true;
                this.ActivateBtn.Click += new System.EventHandler(this.ActivateBtn_Click);
                // 
                // GoBackBtn
                // 
                this.GoBackBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                this.GoBackBtn.Location = new System.Drawing.Point(214, 86);
                this.GoBackBtn.Name = "GoBackBtn";
                this.GoBackBtn.Size = new System.Drawing.Size(87, 25);
                this.GoBackBtn.TabIndex = 2;
                this.GoBackBtn.Text = "Cancel";
                this.GoBackBtn.UseVisualStyleBackColor = true;
                this.GoBackBtn.Click += new System.EventHandler(this.GoBackBtn_Click);
                // 
                // SerialNumberBox
                // 
                this.SerialNumberBox.BackColor = System.Drawing.Color.White;
                this.SerialNumberBox.ForeColor = System.Drawing.Color.Black;
                this.SerialNumberBox.Location = new System.Drawing.Point(9, 55);
                this.SerialNumberBox.Name = "SerialNumberBox";
                this.SerialNumberBox.Size = new System.Drawing.Size(385, 23);
                this.SerialNumberBox.TabIndex = 0;
                this.SerialNumberBox.TextChanged += new System.EventHandler(this.SerialNumberBox_TextChanged);
                // 
                // LostSerialNumber
                // 
                this.LostSerialNumber.AutoSize = true;
                this.LostSerialNumber.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(120)))), ((int)(((byte)(120)))), ((int)(((byte)(255)))));
                this.LostSerialNumber.Location = new System.Drawing.Point(8, 92);
                this.LostSerialNumber.Name = "LostSerialNumber";
                this.LostSerialNumber.Size = new System.Drawing.Size(161, 15);
                this.LostSerialNumber.TabIndex = 3;
                this.LostSerialNumber.TabStop = true;
                this.LostSerialNumber.Text = "Can\'t find your unlock-code?";
                this.LostSerialNumber.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LostSerialNumber_LinkClicked);
                // 
                // webBrowser1
                // 
                this.webBrowser1.Location = new System.Drawing.Point(447, 7);
                this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
                this.webBrowser1.Name = "webBrowser1";
                this.webBrowser1.Size = new System.Drawing.Size(66, 21);
                this.webBrowser1.TabIndex = 6;
                // 
                // SerialNumberEntry
                // 
                this.AcceptButton = this.ActivateBtn;
                this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                this.BackColor = System.Drawing.Color.White;
                this.CancelButton = this.GoBackBtn;
                this.ClientSize = new System.Drawing.Size(406, 120);
                this.Controls.Add(this.webBrowser1);
                this.Controls.Add(this.LostSerialNumber);
                this.Controls.Add(this.SerialNumberBox);
                this.Controls.Add(this.GoBackBtn);
                this.Controls.Add(this.ActivateBtn);
                this.Controls.Add(this.label2);
                this.Controls.Add(this.label1);
                this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                this.ForeColor = System.Drawing.Color.Black;
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                this.Icon = global::TaskbarDockUI.Services.Properties.Resources.Bins;
                this.MaximizeBox = false;
                this.Name = "SerialNumberEntry";
                this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                this.Text = "Enter Unlock Code - Bins";
                this.TopMost = true;
                this.ResumeLayout(false);
                this.PerformLayout();

		}

		/// <summary>
		/// Holds the formatted serial being verified; it is non-empty exactly while a background
		/// verification is running, and it guards StartVerification, FinishVerification and
		/// OnClosing.
		/// </summary>
		private string SNVerifying = "";
		/// <summary>
		/// Caption of the Unlock button saved by StartVerification and restored by
		/// FinishVerification.
		/// </summary>
		private string ActivateBtnTxtOriginal = "";
		/// <summary>
		/// Last accepted text of the box, restored by SerialNumberBox_TextChanged when an edit
		/// makes the text too long.
		/// </summary>
		private string PreviousValue = "";

		public SerialNumberEntry()
		{
			InitializeComponent();

			MuteWebBrowser();
			// Prefills the stored serial; FixSerialNumerField then formats it unless it is already
			// a valid unlock code.
			SerialNumberBox.Text = TaskbarDock.Settings.SerialNumber;

			this.FixSerialNumerField();

			try
			{
				// Forces the window handle to exist so SetProp can tag it with a named property of
				// value 1; any failure is ignored and leaves the form usable.
				this.CreateControl();
				RenvaVex.Common.Win32.SetProp(Handle, "TaskbarDock::SNEntry", (IntPtr)1);
			}
			catch
			{ }
		}

        /// <summary>
        /// Returns true only when the trimmed text is accepted by
        /// Activation.VerifyVerificationCode; any exception counts as false.
        /// </summary>
        public bool IsFieldValidUnlockCode()
        {
            bool rv = false;
            try
            {
                string enteredVal = SerialNumberBox.Text.Trim();
                rv = Activation.VerifyVerificationCode(enteredVal, false);
            }
            catch
            { }
            return rv;
        }

		private const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
		private const int SET_FEATURE_ON_THREAD = 0x00000001;
		private const int SET_FEATURE_ON_PROCESS = 0x00000002;
		private const int SET_FEATURE_IN_REGISTRY = 0x00000004;
		private const int SET_FEATURE_ON_THREAD_LOCALMACHINE = 0x00000008;
		private const int SET_FEATURE_ON_THREAD_INTRANET = 0x00000010;
		private const int SET_FEATURE_ON_THREAD_TRUSTED = 0x00000020;
		private const int SET_FEATURE_ON_THREAD_INTERNET = 0x00000040;
		private const int SET_FEATURE_ON_THREAD_RESTRICTED = 0x00000080;
		/// <summary>
		/// Turns off WebBrowser navigation click sounds for the whole process, so the hidden
		/// browser stays silent; a failing native call is ignored.
		/// </summary>
		private void MuteWebBrowser()
		{
			try
			{
				CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);
			}
			catch
			{
			}
		}

		private void LostSerialNumber_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			string URL = "http://activation.vendor.example/activation/ResendReciept.aspx";
			try
			{
				// Opens the receipt-resend page in the shell's default handler; TopMost is then
				// cleared so the browser window can come in front of this dialog.
				System.Diagnostics.Process.Start(URL);
				try
				{
					this.TopMost = false;
				}
				catch
				{ }
			}
			catch
			{
				// If the browser cannot be launched, the address is shown so the user can visit it
				// by hand.
				MessageBox.Show(this,
					"Could not open web browser. Please visit the following webpage to re-send your serial number information:\n\n" + URL,
					"Bins Setup",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			}
		}

		/// <summary>
		/// Switches for the two network paths; when one is false, its method returns null at once,
		/// as if that path had failed.
		/// </summary>
		private static bool ACTIVATIONENABLED_VIABROWSER = true;
		private static bool ACTIVATIONENABLED_VIADIRECTHTTP = true;
        public static string CannedMsg_ProblemWithRequest = "There was a problem unlocking Bins. Please try again. ";
        public static string CannedMsg_ContactSupport = "If you continue to receive this message, please contact support@vendor.example for assistance.";
		/// <summary>
		/// Tries three cases in order: an empty entry is rejected; a full unlock code is saved
		/// locally; anything else is treated as a serial, checked and sent for online verification.
		/// </summary>
		private void ActivateBtn_Click(object sender, System.EventArgs e)
		{
			string SerialNumber = SerialNumberBox.Text.Trim();

			if (SerialNumber == "")
			{
				MessageBox.Show(this,
					"Please enter your code to continue.\n\nThis number was sent to you via email when purchasing Bins.",
					"Bins Setup",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				SerialNumberBox.Focus();
				return;
			}
			else if (IsFieldValidUnlockCode())
			{
				// A locally valid unlock code needs no server: it succeeds only if it is saved and
				// Activation.IsReady then reports true.
				string sUnlockCode = SerialNumberBox.Text.Trim();
				if (!Activation.SaveVerificationCode(sUnlockCode))
				{
					if (Activation.GivingUserSpecialTreatment) Activation.UpdateIsReady(); // Clears cache

					MessageBox.Show(
						"Unlocking was successful, but there was a problem saving the unlock verification data. Please try again. \n\n" + CannedMsg_ContactSupport,
						"Bins",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);
				}
				else if (!Activation.IsReady)
				{
					if (Activation.GivingUserSpecialTreatment) Activation.UpdateIsReady(); // Clears cache

					TaskbarDock.Error.Log("Problem completing activation");
					MessageBox.Show(
						"Unlocking was successful, but there was a problem completing the process. Please try again. \n\n" + CannedMsg_ContactSupport,
						"Bins",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);
				}
				else
				{

                    // Deleting the file at CompleteOfflineActivation.GetUnlockBinsLinkPath is best
                    // effort; a failure does not block success.
                    try
                    {
                        string linkPath = CompleteOfflineActivation.GetUnlockBinsLinkPath();
                        if (File.Exists(linkPath)) File.Delete(linkPath);
                    }
                    catch
                    {
                    }

					MessageBox.Show(
						"Success! Thank you for your purchase, enjoy Bins.",
						"Bins",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);

					// Setting OK before Close makes ShowDialog report success to the caller.
					this.DialogResult = DialogResult.OK;
					this.Close();
				}
				return;
			}

			SerialNumber = SerialNumber.Replace(".", "").Replace("-", "").Replace("-", "").Replace("_", "").Replace("<", "").Replace(">", "").Replace(",", "");
			SerialNumber = SerialNumber.ToUpper();

			if (SerialNumber.Length != 16)
			{
				MessageBox.Show(this,
					"The code you entered is not valid.\n\nPlease double check your entry and try again. If you need assistance, please contact us at support@vendor.example",
					"Bins Setup",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				SerialNumberBox.Focus();
				return;
			}

			// Checksum is the sum of the first 14 character codes mod 255, written as two hex
			// digits, which must equal the last two characters. For fourteen '0' characters (code
			// 48), 672 mod 255 = 162 = A2, so "00000000000000A2" passes.
			uint Checksum = 0;
			for (int i = 0; i < 14; i++) Checksum = (Checksum + SerialNumber[i]) % 255;
			string Hex = Checksum.ToString("X2").ToUpper();
			if (!SerialNumber.EndsWith(Hex))
			{
				MessageBox.Show(this,
					"The code you entered is not valid.\n\nPlease double check your entry and try again. If you need assistance, please contact us at support@vendor.example",
					"Bins Setup",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				SerialNumberBox.Focus();
				return;
			}

			// Regroups the 16 characters as XXXX-XXXX-XXXX-XXXX before sending; the length guards
			// matter only for shorter input, which the check above has already rejected.
			string SNNew = "";
			if (SerialNumber.Length > 0) SNNew += SerialNumber.Substring(0, Math.Min(4, SerialNumber.Length));
			if (SerialNumber.Length >= 4) SNNew += "-";
			if (SerialNumber.Length > 4) SNNew += SerialNumber.Substring(4, Math.Min(4, SerialNumber.Length - 4));
			if (SerialNumber.Length >= 8) SNNew += "-";
			if (SerialNumber.Length > 8) SNNew += SerialNumber.Substring(8, Math.Min(4, SerialNumber.Length - 8));
			if (SerialNumber.Length >= 12) SNNew += "-";
			if (SerialNumber.Length > 12) SNNew += SerialNumber.Substring(12, Math.Min(4, SerialNumber.Length - 12));
			SerialNumber = SNNew;

			this.StartVerification(SNNew);
		}

		/// <summary>
		/// Ignores null or empty serials and any call made while a verification is already pending,
		/// so only one worker thread runs at a time.
		/// </summary>
		private void StartVerification(string SN)
		{
			if (SN == null) return;
			if (SN == "") return;
			if (SNVerifying != "") return;

			SNVerifying = SN;
			ActivateBtn.Enabled = false;
			ActivateBtnTxtOriginal = ActivateBtn.Text;
			GoBackBtn.Enabled = false;

			// This will launch the TryActivationViaDirectHttpRequest or TryActivationViaWebBrowser
			Thread VerificationThread = new Thread(new System.Threading.ParameterizedThreadStart(SNVerificationThreadProc));
			// A background thread does not keep the process alive if the app exits mid-request;
			// TrySetApartmentState must be called before Start and returns false, without
			// throwing, if the state cannot be set.
			VerificationThread.IsBackground = true;
			VerificationThread.TrySetApartmentState(ApartmentState.STA);
			VerificationThread.Start(SN);
		}

		/// <summary>
		/// Runs on the UI thread through BeginInvoke. It clears SNVerifying before showing any
		/// dialogs or calling Close, because OnClosing would cancel the close while the field is
		/// still set.
		/// </summary>
		private void FinishVerification(ActivationResponse ActData)
		{
			if (SNVerifying == "") return;
			string SN = SNVerifying;
			SNVerifying = "";
			ActivateBtn.Enabled = true;
			ActivateBtn.Text = ActivateBtnTxtOriginal;
			GoBackBtn.Enabled = true;
			// A null response means both network paths failed, so the user is offered offline
			// activation with a "ui" mode verification URL.
			if (ActData == null)
			{
				TaskbarDock.Settings.SerialNumber = SerialNumberBox.Text;
				CompleteOfflineActivation ofa = new CompleteOfflineActivation(GetActivationVerificationURL(SN, "ui"));
				if (ofa.ShowDialog(this) == DialogResult.OK)
				{
					MessageBox.Show(
						"Success! Thank you for your purchase, enjoy Bins.",
						"Bins",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);

					TaskbarDock.Settings.SerialNumber = SerialNumberBox.Text; // we already know this is the correct S/N
					this.DialogResult = DialogResult.OK;
					this.Close();
				}
				return; // Don't let errors here fall through to the general message handler
			}

			// TryActivation shows its own error messages, so a false result just leaves the dialog
			// open for another try.
			if (!TryActivation(ActData)) return;

			MessageBox.Show(
				"Success! Thank you for your purchase, enjoy Bins.",
				"Bins",
				MessageBoxButtons.OK,
				MessageBoxIcon.Information);

			TaskbarDock.Settings.SerialNumber = SerialNumberBox.Text; // we already know this is the correct S/N
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		/// <summary>
		/// Checks a server response and applies it. A Success response whose license data fails
		/// local verification is turned into GenericFailure. Any failure shows ResultMessage, or
		/// the canned text if that is empty, and returns false. On success, true is returned only
		/// if the data is saved and Activation.IsReady reports true.
		/// </summary>
		public static bool TryActivation(ActivationResponse ActData)
		{
			if (ActData.ResultCode == (int)ActivationErrorTypes.Success)
			{
				if (!Activation.VerifyVerificationCode(ActData.ResultLicenseData))
				{
					TaskbarDock.Error.Log("Unlock code not valid: " + ActData.ResultLicenseData);
					ActData.ResultCode = (int)ActivationErrorTypes.GenericFailure;
					ActData.ResultMessage = TaskbarDockUI.Services.Activation.SerialNumberEntry.CannedMsg_ProblemWithRequest + "\n\n" + CannedMsg_ContactSupport;
				}
			}

			if (ActData.ResultCode != (int)ActivationErrorTypes.Success)
			{
				if (ActData.ResultMessage == null || ActData.ResultMessage == "")
					ActData.ResultMessage = TaskbarDockUI.Services.Activation.SerialNumberEntry.CannedMsg_ProblemWithRequest + "\n\n" + CannedMsg_ContactSupport;
				MessageBox.Show(
					ActData.ResultMessage,
					"Bins",
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
				return false;
			}

			// At this point ResultCode is always Success, because every other code returned above.
			if (ActData.ResultCode == (int)ActivationErrorTypes.Success)
			{
				if (!Activation.SaveVerificationCode(ActData.ResultLicenseData))
				{
					if (Activation.GivingUserSpecialTreatment) Activation.UpdateIsReady(); // Clears cache

					MessageBox.Show(
						"Unlocking was successful, but there was a problem saving the unlock verification data. Please try again. \n\n"+CannedMsg_ContactSupport,
						"Bins",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);
					return false;
				}
				else if (!Activation.IsReady)
				{
					if (Activation.GivingUserSpecialTreatment) Activation.UpdateIsReady(); // Clears cache

					TaskbarDock.Error.Log("Problem completing activation");
					MessageBox.Show(
						"Unlocking was successful, but there was a problem completing the process. Please try again. \n\n" + CannedMsg_ContactSupport,
						"Bins",
						MessageBoxButtons.OK,
						MessageBoxIcon.Information);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Worker-thread body: direct HTTP first, the browser only if HTTP yields nothing, and then
		/// the UI thread always receives a result, possibly null.
		/// </summary>
		private void SNVerificationThreadProc(object SNobj)
		{
			string SN = (string)SNobj;
			ActivationResponse ActData = TryActivationViaDirectHttpRequest(SN);
			if (ActData == null) ActData = TryActivationViaWebBrowser(SN);
			// BeginInvoke returns without waiting, so the thread can end; FinishVerification
			// touches controls and must run on the UI thread.
			this.BeginInvoke(new MethodInvoker(delegate() { FinishVerification(ActData); }));
		}

		/// <summary>
		/// Blocks every close, including Cancel and the title-bar button, while SNVerifying is set,
		/// so the worker never posts to a closed form.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (SNVerifying != "")
			{
				e.Cancel = true;
				MessageBox.Show(this,
					"Unlock code verification in progress. Please wait.",
					"Bins",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// Both the serial and WinTrust.MachineSID are DES-encrypted with the same key, then
		/// URL-encoded into the sn and sid query parameters; mode is appended only when Mode is
		/// non-empty ("xml", "xmlhtml" or "ui" here).
		/// </summary>
		private string GetActivationVerificationURL(string SN, string Mode)
		{
			string URL = "http://activation.vendor.example/activation/IsUnlockCodeOK.aspx?sn=" + TaskbarDock.Utils.UrlEncode(BinsWeb.Encryption.EncryptDES(SN, Keys.Activation_PublicSymetricalEncryptionKey_FirstPass)) + "&sid=" + TaskbarDock.Utils.UrlEncode((BinsWeb.Encryption.EncryptDES(WinTrust.MachineSID, Keys.Activation_PublicSymetricalEncryptionKey_FirstPass)));
			if (Mode != "") URL += "&mode=" + Mode;
			return URL;
		}

		/// <summary>
		/// Runs on the worker thread but reaches the control only through Invoke. It polls every
		/// 250 ms for up to 10 seconds and returns null on timeout or on any exception.
		/// </summary>
		private ActivationResponse TryActivationViaWebBrowser(string SN)
		{
            if (!ACTIVATIONENABLED_VIABROWSER) return null;

            try
            {
                System.Windows.Forms.MethodInvoker miNavigate = null;
                string VerificationUrl = GetActivationVerificationURL(SN, "xmlhtml");
                TaskbarDock.Error.Log("Attempting Unlock (HTMLXML): " + VerificationUrl);

                this.Invoke(new MethodInvoker(delegate() { webBrowser1.Navigate(VerificationUrl); }));
                string PageContents = null;
                DateTime DateTimeout = DateTime.Now.AddSeconds(10);
                while (DateTime.Now < DateTimeout)
                {
                    System.Threading.Thread.Sleep(250);
                    // Built once and reused. Each Invoke runs it on the UI thread, and it sets
                    // PageContents, the variable shared with this loop, only after the page
                    // reports Complete.
                    if (miNavigate == null) miNavigate = new MethodInvoker(delegate()
                    {
                        if (webBrowser1.ReadyState == WebBrowserReadyState.Complete)
                        {
                            if (webBrowser1.Document != null && webBrowser1.Document.Body != null) PageContents = webBrowser1.Document.Body.InnerHtml;
                            if (PageContents == null) PageContents = "";
                            // Removing the HTML comment markers lets text the page wraps in
                            // comments become part of the string that is deserialized.
                            PageContents = PageContents.Replace("<!--", "");
                            PageContents = PageContents.Replace("-->", "");
                            PageContents = PageContents.Trim();
                        }
                    });

                    this.Invoke(miNavigate);

                    if (PageContents != null)
                    {
                        break;
                    }
                }

                if (PageContents == null) return null;

                // Deserializes the page body into an ActivationResponse; a parse failure throws
                // and is logged by the catch below, returning null.
                return (ActivationResponse)RenvaVex.Common.ObjectSerializer.DeserializeFromString(typeof(ActivationResponse), PageContents);
            }
            catch (Exception k)
            {
                TaskbarDock.Error.Log("TryUnlock_WebPage", k);
                return null;
            }
		}

		/// <summary>
		/// Makes up to two GET attempts, with timeouts of 5000 ms and then 10000 ms, and stops at
		/// the first response that deserializes; it returns null if neither does.
		/// </summary>
		private ActivationResponse TryActivationViaDirectHttpRequest(string SN)
		{
			if (!ACTIVATIONENABLED_VIADIRECTHTTP) return null;

			ActivationResponse ActData = null;

			for (int iAttempt = 1; iAttempt <= 2; iAttempt++)
			{
				string VerificationUrl = GetActivationVerificationURL(SN, "xml");
				TaskbarDock.Error.Log("Attempting Unlock (XML): " + VerificationUrl);
				try
				{
					System.Net.HttpWebRequest request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(VerificationUrl));
					request.Method = "GET";
					request.AllowAutoRedirect = true;
					// No-cache and the system proxy make each attempt reach the server rather than
					// a stored copy.
					request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
					request.Proxy = WebRequest.GetSystemWebProxy();
					request.Timeout = 5000 * iAttempt;
					request.Accept ="*/*";
					using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							using (Stream s = response.GetResponseStream())
							{
								// ContentLength is -1 when the server omits it; the stream then
								// starts with 5 MiB capacity and still grows if needed.
								int MaxCapacity = (int)response.ContentLength;
								if (MaxCapacity < 0) MaxCapacity = 5 * 1048576;
								using (MemoryStream RawStream = new MemoryStream(MaxCapacity))
								{
									byte[] buf = new byte[32768];
									int cbRead = 0;
									while ((cbRead = s.Read(buf, 0, buf.Length)) > 0) RawStream.Write(buf, 0, cbRead);

									string PageContents = "";
									RawStream.Seek(0, System.IO.SeekOrigin.Begin);
									System.IO.StreamReader reader = new System.IO.StreamReader(RawStream);
									RawStream.Seek(0, System.IO.SeekOrigin.Begin);
									PageContents = reader.ReadToEnd().Trim();
									try
									{
										ActData = (ActivationResponse)RenvaVex.Common.ObjectSerializer.DeserializeFromString(typeof(ActivationResponse), PageContents);
									}
									catch (Exception k)
									{
										TaskbarDock.Error.Log("TryUnlock_HttpRequest", k);
									}
								}
							}
						}
					}
				}
				catch (Exception k)
				{
					TaskbarDock.Error.Log("TryUnlock_HttpRequest", k);
				}

				// A non-200 status or an unparsable body leaves ActData null, which triggers the
				// second attempt.
				if (ActData != null) break;
			}

			return ActData;
		}

		/// <summary>
		/// Codes a server response carries in ResultCode, which is stored as an int and compared by
		/// casting these values.
		/// </summary>
		public enum ActivationErrorTypes
		{
			Success = 0,
			GenericFailure = -1,
			ErrorParsingRequest = -2,
			LimitReached = -3,
			InvalidSerialNumber = -4,
			IncorrectProduct = -5,
			ProductReturnedForRefund = -6,
			LicenseRevoked = -7,
		}

		[Serializable]
		public class ActivationResponse
		{
			/// <summary>
			/// Starts at GenericFailure, so an instance from the parameterless constructor counts
			/// as a failure until ResultCode is set.
			/// </summary>
			private int _ResultCode = (int)TaskbarDockUI.Services.Activation.SerialNumberEntry.ActivationErrorTypes.GenericFailure;
			private int _ProductID = 0;
			private string _ResultMessage = "";
			private string _ResultLicenseData = "";

			public ActivationResponse()
			{
				_ResultCode = (int)TaskbarDockUI.Services.Activation.SerialNumberEntry.ActivationErrorTypes.GenericFailure;
			}

			public ActivationResponse(SerialNumberEntry.ActivationErrorTypes ErrorCode, string ErrorMessage)
			{
				_ResultCode = (int)ErrorCode;
				_ResultMessage = ErrorMessage;
			}

			public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
			public int ProductID { get { return _ProductID; } set { _ProductID = value; } }
			public string ResultMessage { get { return _ResultMessage; } set { _ResultMessage = value; } }
			public string ResultLicenseData { get { return _ResultLicenseData; } set { _ResultLicenseData = value; } }
		}

		private const int KeyLength_WithDashes = 19; // formatted keys contain 16 alphanumeric and 3 dash symbols
		private const int KeyLength_NoDashes = 16; // formatted keys contain 16 alphanumeric and 3 dash symbols

		/// <summary>
		/// Skips all formatting when the text is already a valid unlock code. Otherwise, text
		/// longer than 19 characters is rolled back to PreviousValue, then the box is reformatted,
		/// and the result becomes the new PreviousValue.
		/// </summary>
		private void SerialNumberBox_TextChanged(object sender, System.EventArgs e)
		{
			// Paste operations are handled by Fix method, even if paste over an existing selection bigger than the new SN.
			// Manual entry by user will not exceed K_LENGTH - 1, suppress entry that would bring it past K_LENGTH
			if (IsFieldValidUnlockCode()) return;
			if (SerialNumberBox.Text.Length > KeyLength_WithDashes)
			{
				int SelStart = Math.Max(0, SerialNumberBox.SelectionStart - 1); // This will be one position too far, because we may have just inserted a dash.
				SerialNumberBox.Text = PreviousValue;
				SerialNumberBox.SelectionStart = SelStart;
			}

			this.FixSerialNumerField();
			PreviousValue = SerialNumberBox.Text;
		}

		private void FixSerialNumerField()
		{
            // A valid unlock code is left as typed, so the serial formatting cannot reshape it.
            if (IsFieldValidUnlockCode()) return;
			FixSerialNumerField(SerialNumberBox);
		} 

		/// <summary>
		/// Public entry that always enables backspace detection; any caller's text box shares the
		/// same static last-value field.
		/// </summary>
		public static void FixSerialNumerField(TextBox SerialNumberBox)
		{
			FixSerialNumerField(SerialNumberBox, true);
		}

		private static void FixSerialNumerField(TextBox SerialNumberBox, bool AllowDetectBackspace)
		{
			string SN = SerialNumberBox.Text.Trim();
			SN = SN.ToUpper();
			SN = SN.Replace('I', '1').Replace('i', '1');
			SN = SN.Replace('O', '0').Replace('o', '0');
			SN = SN.Replace(".", "").Replace("-", "").Replace("-", "").Replace("_", "").Replace("<", "").Replace(">", "").Replace(",", "");
			SN = SN.ToUpper();

			string Good = "";
			foreach (char c in SN)
				if (Char.IsNumber(c)) Good += c;
				else if ('A' <= c && c <= 'F') Good += c;
			SN = Good;

			Good = "";
			if (SN.Length > 0) Good += SN.Substring(0, Math.Min(4, SN.Length));
			if (SN.Length >= 4) Good += "-";
			if (SN.Length > 4) Good += SN.Substring(4, Math.Min(4, SN.Length - 4));
			if (SN.Length >= 8) Good += "-";
			if (SN.Length > 8) Good += SN.Substring(8, Math.Min(4, SN.Length - 8));
			if (SN.Length >= 12) Good += "-";
			if (SN.Length > 12) Good += SN.Substring(12, Math.Min(4, SN.Length - 12));
			SN = Good;

			// Handles a backspace over an auto-inserted dash. Reformatting would add the dash
			// back, so the change is spotted as text equal to the last value, one character longer
			// and with one more dash than the box.
			if (SN == _FixSerialNumerFieldLastValue && AllowDetectBackspace)
			{ // Work around older SN value bug
				if (SN.Length == (SerialNumberBox.Text.Length + 1))
				{
					int snCount = 0;
					int actualCount = 0;

					foreach (char c in SN)
						if (c == '-') snCount++;

					foreach (char c in SerialNumberBox.Text)
						if (c == '-') actualCount++;

					if (snCount == (actualCount + 1))
					{ // Dash was removed, probably by backspace key
						Good = "";
						bool LeaveRest = false;
						for (int i = 0; i < SerialNumberBox.Text.Length; i++)
						{
							if (LeaveRest)
							{
								Good += SerialNumberBox.Text[i];
							}
							else
							{
								// Where the formatted text has a dash the box lacks, the character
								// before it is removed instead. For example, "ABCD1" (the dash
								// deleted from "ABCD-1") becomes "ABC1".
								if (SN[i] == '-' && SerialNumberBox.Text[i] != '-')
								{
									if (Good.Length > 0) Good = Good.Substring(0, Good.Length - 1);
								}
								Good += SerialNumberBox.Text[i];
							}
						}
						int NewSelectionStart = SerialNumberBox.SelectionStart;
						SerialNumberBox.Text = Good;

						NewSelectionStart--;
						if (NewSelectionStart < 0) NewSelectionStart = 0;
						SerialNumberBox.SelectionStart = NewSelectionStart;
						// Reformats the corrected text with detection off, so the same backspace
						// check cannot fire again on this pass.
						FixSerialNumerField(SerialNumberBox, /*DetectBackspace*/ false);
						return;
					}
				}
			}
			// Remembered only on the normal path, so the next call can tell whether the user has
			// just undone the formatting.
			_FixSerialNumerFieldLastValue = SN;

			if (SN != SerialNumberBox.Text)
			{
				int NewSelectionStart = SerialNumberBox.SelectionStart;
				SerialNumberBox.Text = SN;
				if (NewSelectionStart < 0) NewSelectionStart = 0;
				// When the caret would land just before an inserted dash, it moves past the dash
				// so typing continues in the next group.
				if (NewSelectionStart < SN.Length && SN[NewSelectionStart] == '-') NewSelectionStart++;
				SerialNumberBox.SelectionLength = 0;
				SerialNumberBox.SelectionStart = NewSelectionStart;
			}
		}

		/// <summary>
		/// Static, so it is shared by every text box formatted through these methods, not held per
		/// form.
		/// </summary>
		private static string _FixSerialNumerFieldLastValue = "";

		/// <summary>
		/// Unless Activation.TreatUserSpecialRightNow is true, tells the user how to try again and
		/// opens the product page, ignoring launch errors; it then always closes the form.
		/// </summary>
		private void GoBackBtn_Click(object sender, System.EventArgs e)
		{
			if (!Activation.TreatUserSpecialRightNow)
			{
				MessageBox.Show(this,
					"You'll need an unlock code to use Bins. Your unlock code was delivered to your email when purchasing Bins from its website.\n\nTo try again, open \"Bins Settings\" from your Start Menu or from Bins' system tray icon.",
					"Bins",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);

				try { System.Diagnostics.Process.Start("http://www.vendor.example/Bins?actcancel=1"); }
				catch
				{ }
			}

			this.Close();
		}
	}
}
