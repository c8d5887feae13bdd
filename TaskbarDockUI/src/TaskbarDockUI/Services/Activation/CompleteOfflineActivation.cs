using System;
using System.IO;
using System.Windows.Forms;

namespace TaskbarDockUI.Services.Activation
{
    /// <summary>
    /// Shown when the activation server cannot be reached: gives the address of the activation page,
    /// where the user gets an unlock code for this computer, and takes that code.
    /// </summary>
    public class CompleteOfflineActivation : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox AddressBox;
        private System.Windows.Forms.LinkLabel OpenAddress;
        private System.Windows.Forms.TextBox UnlockCodeBox;
        private System.Windows.Forms.Button ActivateBtn;
        private System.Windows.Forms.Button GoBackBtn;

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.AddressBox = new System.Windows.Forms.TextBox();
            this.OpenAddress = new System.Windows.Forms.LinkLabel();
            this.UnlockCodeBox = new System.Windows.Forms.TextBox();
            this.ActivateBtn = new System.Windows.Forms.Button();
            this.GoBackBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Navy;
            this.label1.Location = new System.Drawing.Point(4, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(305, 20);
            this.label1.TabIndex = 6;
            this.label1.Text = "Bins could not reach the activation server";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 31);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(353, 15);
            this.label2.TabIndex = 7;
            this.label2.Text = "Visit this page from any computer to get your unlock code:";
            // 
            // AddressBox
            // 
            this.AddressBox.BackColor = System.Drawing.Color.White;
            this.AddressBox.ForeColor = System.Drawing.Color.Black;
            this.AddressBox.Location = new System.Drawing.Point(9, 55);
            this.AddressBox.Name = "AddressBox";
            this.AddressBox.ReadOnly = true;
            this.AddressBox.Size = new System.Drawing.Size(385, 23);
            this.AddressBox.TabIndex = 4;
            // 
            // OpenAddress
            // 
            this.OpenAddress.AutoSize = true;
            this.OpenAddress.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(120)))), ((int)(((byte)(120)))), ((int)(((byte)(255)))));
            this.OpenAddress.Location = new System.Drawing.Point(8, 84);
            this.OpenAddress.Name = "OpenAddress";
            this.OpenAddress.Size = new System.Drawing.Size(161, 15);
            this.OpenAddress.TabIndex = 3;
            this.OpenAddress.TabStop = true;
            this.OpenAddress.Text = "Open this page in your web browser";
            this.OpenAddress.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OpenAddress_LinkClicked);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 111);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(353, 15);
            this.label3.TabIndex = 5;
            this.label3.Text = "Then paste the unlock code it gives you below:";
            // 
            // UnlockCodeBox
            // 
            this.UnlockCodeBox.BackColor = System.Drawing.Color.White;
            this.UnlockCodeBox.ForeColor = System.Drawing.Color.Black;
            this.UnlockCodeBox.Location = new System.Drawing.Point(9, 135);
            this.UnlockCodeBox.Name = "UnlockCodeBox";
            this.UnlockCodeBox.Size = new System.Drawing.Size(385, 23);
            this.UnlockCodeBox.TabIndex = 0;
            // 
            // ActivateBtn
            // 
            this.ActivateBtn.Location = new System.Drawing.Point(307, 166);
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
            this.GoBackBtn.Location = new System.Drawing.Point(214, 166);
            this.GoBackBtn.Name = "GoBackBtn";
            this.GoBackBtn.Size = new System.Drawing.Size(87, 25);
            this.GoBackBtn.TabIndex = 2;
            this.GoBackBtn.Text = "Cancel";
            this.GoBackBtn.UseVisualStyleBackColor = true;
            // 
            // CompleteOfflineActivation
            // 
            this.AcceptButton = this.ActivateBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.GoBackBtn;
            this.ClientSize = new System.Drawing.Size(406, 200);
            this.Controls.Add(this.GoBackBtn);
            this.Controls.Add(this.ActivateBtn);
            this.Controls.Add(this.UnlockCodeBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.OpenAddress);
            this.Controls.Add(this.AddressBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = global::TaskbarDockUI.Services.Properties.Resources.Bins;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CompleteOfflineActivation";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Unlock Offline - Bins";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public CompleteOfflineActivation(string VerificationURL)
        {
            InitializeComponent();
            AddressBox.Text = VerificationURL;
        }

        /// <summary>
        /// The link to the activation page left on the desktop while the unlock is unfinished;
        /// SerialNumberEntry deletes it once a code unlocks.
        /// </summary>
        public static string GetUnlockBinsLinkPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Unlock Bins.url");
        }

        private void OpenAddress_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(AddressBox.Text);
                this.TopMost = false;
            }
            catch
            {
                MessageBox.Show(this,
                    "Could not open web browser. Please visit the following webpage to get your unlock code:\n\n" + AddressBox.Text,
                    "Bins Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private void ActivateBtn_Click(object sender, System.EventArgs e)
        {
            string UnlockCode = UnlockCodeBox.Text.Trim();
            if (!Activation.VerifyVerificationCode(UnlockCode))
            {
                MessageBox.Show(this,
                    "The unlock code you entered is not valid.\n\nPlease double check your entry and try again. If you need assistance, please contact us at support@vendor.example",
                    "Bins Setup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                UnlockCodeBox.Focus();
                return;
            }
            if (!Activation.SaveVerificationCode(UnlockCode) || !Activation.IsReady)
            {
                if (Activation.GivingUserSpecialTreatment) Activation.UpdateIsReady(); // Clears cache

                MessageBox.Show(
                    "Unlocking was successful, but there was a problem saving the unlock verification data. Please try again. \n\n" + SerialNumberEntry.CannedMsg_ContactSupport,
                    "Bins",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (this.DialogResult != DialogResult.OK)
            {
                try { File.WriteAllText(GetUnlockBinsLinkPath(), "[InternetShortcut]\r\nURL=" + AddressBox.Text + "\r\n"); }
                catch { }
            }
            base.OnFormClosed(e);
        }
    }
}
