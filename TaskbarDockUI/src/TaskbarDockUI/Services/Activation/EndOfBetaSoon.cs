using System.Windows.Forms;

namespace TaskbarDockUI.Services.Activation
{
    /// <summary>
    /// Reminds a beta tester without an unlock code that the beta ends soon, and offers the unlock
    /// dialog and the purchase page.
    /// </summary>
    public class EndOfBetaSoon : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        protected System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button UnlockBtn;
        private System.Windows.Forms.Button LaterBtn;
        private System.Windows.Forms.LinkLabel PurchaseLink;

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
            this.UnlockBtn = new System.Windows.Forms.Button();
            this.LaterBtn = new System.Windows.Forms.Button();
            this.PurchaseLink = new System.Windows.Forms.LinkLabel();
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
            this.label1.TabIndex = 4;
            this.label1.Text = "Thank you for testing Bins!";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(6, 31);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(388, 45);
            this.label2.TabIndex = 3;
            // 
            // UnlockBtn
            // 
            this.UnlockBtn.Location = new System.Drawing.Point(307, 86);
            this.UnlockBtn.Name = "UnlockBtn";
            this.UnlockBtn.Size = new System.Drawing.Size(87, 25);
            this.UnlockBtn.TabIndex = 0;
            this.UnlockBtn.Text = "Unlock...";
            this.UnlockBtn.UseVisualStyleBackColor = true;
            this.UnlockBtn.Click += new System.EventHandler(this.UnlockBtn_Click);
            // 
            // LaterBtn
            // 
            this.LaterBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.LaterBtn.Location = new System.Drawing.Point(214, 86);
            this.LaterBtn.Name = "LaterBtn";
            this.LaterBtn.Size = new System.Drawing.Size(87, 25);
            this.LaterBtn.TabIndex = 1;
            this.LaterBtn.Text = "Later";
            this.LaterBtn.UseVisualStyleBackColor = true;
            // 
            // PurchaseLink
            // 
            this.PurchaseLink.AutoSize = true;
            this.PurchaseLink.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(120)))), ((int)(((byte)(120)))), ((int)(((byte)(255)))));
            this.PurchaseLink.Location = new System.Drawing.Point(8, 92);
            this.PurchaseLink.Name = "PurchaseLink";
            this.PurchaseLink.Size = new System.Drawing.Size(81, 15);
            this.PurchaseLink.TabIndex = 2;
            this.PurchaseLink.TabStop = true;
            this.PurchaseLink.Text = "Purchase Bins";
            this.PurchaseLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.PurchaseLink_LinkClicked);
            // 
            // EndOfBetaSoon
            // 
            this.AcceptButton = this.UnlockBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.LaterBtn;
            this.ClientSize = new System.Drawing.Size(406, 120);
            this.Controls.Add(this.PurchaseLink);
            this.Controls.Add(this.LaterBtn);
            this.Controls.Add(this.UnlockBtn);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = global::TaskbarDockUI.Services.Properties.Resources.Bins;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EndOfBetaSoon";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Beta Ending - Bins";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public EndOfBetaSoon()
        {
            InitializeComponent();
            label2.Text = "The beta test of Bins ends on " + Activation.DateTreatBetaTestersSpecialUntil.ToLongDateString() + ". To keep using Bins after that, please purchase it and enter your unlock code.";
        }

        private void UnlockBtn_Click(object sender, System.EventArgs e)
        {
            Activation.DoActivationPrompt();
            this.Close();
        }

        private void PurchaseLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
        {
            try { System.Diagnostics.Process.Start("http://www.product-vendor.example/Bins/?ref=inapp"); }
            catch { MessageBox.Show(this, "Please visit http://www.product-vendor.example/bins to purchase Bins.\n\nThank you for your interest!", "Bins", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
    }
}
