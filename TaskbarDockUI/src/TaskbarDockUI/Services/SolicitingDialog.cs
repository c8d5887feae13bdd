using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// Asks the user for feedback or a survey: an image, a heading, a line of text and a button
    /// that opens the page in the web browser.
    /// </summary>
    public class SolicitingDialog : Form
    {
        private PictureBox Picture;
        private Label Heading;
        private Label Message;
        private Button OpenBtn;
        private Button NotNowBtn;
        private string Page;

        public SolicitingDialog(Image Image, string Heading, string Message, string OpenText, string Page)
        {
            InitializeComponent();
            this.Picture.Image = Image;
            this.Heading.Text = Heading;
            this.Message.Text = Message;
            this.OpenBtn.Text = OpenText;
            this.Page = Page;
        }

        /// <summary>
        /// Checks every 30 minutes and, once IsDue says so, marks the question asked and shows the
        /// dialog Make gives, a single time.
        /// </summary>
        internal static void AskWhenDue(Func<bool> IsDue, Action MarkShown, Func<SolicitingDialog> Make)
        {
            Timer CheckTimer = new Timer();
            CheckTimer.Interval = 30 * 60 * 1000;
            CheckTimer.Tick += delegate
            {
                if (!IsDue()) return;
                CheckTimer.Stop();
                MarkShown();
                Make().Show();
            };
            CheckTimer.Start();
        }

        /// <summary>
        /// Due when not asked yet (Shown is 0), once Bins is ready, DaysAfterInstall days after
        /// the recorded installation date.
        /// </summary>
        internal static bool IsDue(int Shown, int DaysAfterInstall)
        {
            if (Shown != 0) return false;
            if (!TaskbarDock.ShellIntegrationInterface.TaskbarItem.IsReady) return false;
            if (TaskbarDock.Settings.DateInstalled == DateTime.MinValue) return false;
            return (DateTime.Now - TaskbarDock.Settings.DateInstalled).TotalDays >= DaysAfterInstall;
        }

        private void InitializeComponent()
        {
            this.Picture = new System.Windows.Forms.PictureBox();
            this.Heading = new System.Windows.Forms.Label();
            this.Message = new System.Windows.Forms.Label();
            this.OpenBtn = new System.Windows.Forms.Button();
            this.NotNowBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // Picture
            // 
            this.Picture.Location = new System.Drawing.Point(12, 12);
            this.Picture.Name = "Picture";
            this.Picture.Size = new System.Drawing.Size(48, 48);
            this.Picture.TabStop = false;
            // 
            // Heading
            // 
            this.Heading.Font = new System.Drawing.Font("Segoe UI", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Heading.ForeColor = System.Drawing.Color.Navy;
            this.Heading.Location = new System.Drawing.Point(72, 10);
            this.Heading.Name = "Heading";
            this.Heading.Size = new System.Drawing.Size(322, 22);
            this.Heading.TabIndex = 2;
            // 
            // Message
            // 
            this.Message.Location = new System.Drawing.Point(72, 36);
            this.Message.Name = "Message";
            this.Message.Size = new System.Drawing.Size(322, 48);
            this.Message.TabIndex = 3;
            // 
            // OpenBtn
            // 
            this.OpenBtn.Location = new System.Drawing.Point(222, 92);
            this.OpenBtn.Name = "OpenBtn";
            this.OpenBtn.Size = new System.Drawing.Size(110, 25);
            this.OpenBtn.TabIndex = 0;
            this.OpenBtn.UseVisualStyleBackColor = true;
            this.OpenBtn.Click += new System.EventHandler(this.OpenBtn_Click);
            // 
            // NotNowBtn
            // 
            this.NotNowBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.NotNowBtn.Location = new System.Drawing.Point(338, 92);
            this.NotNowBtn.Name = "NotNowBtn";
            this.NotNowBtn.Size = new System.Drawing.Size(87, 25);
            this.NotNowBtn.TabIndex = 1;
            this.NotNowBtn.Text = "Not now";
            this.NotNowBtn.UseVisualStyleBackColor = true;
            this.NotNowBtn.Click += new System.EventHandler(this.NotNowBtn_Click);
            // 
            // SolicitingDialog
            // 
            this.AcceptButton = this.OpenBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.NotNowBtn;
            this.ClientSize = new System.Drawing.Size(437, 129);
            this.Controls.Add(this.Picture);
            this.Controls.Add(this.Heading);
            this.Controls.Add(this.Message);
            this.Controls.Add(this.OpenBtn);
            this.Controls.Add(this.NotNowBtn);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = TaskbarDockUI.Services.Properties.Resources.Bins;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SolicitingDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Bins";
            this.TopMost = true;
            this.ResumeLayout(false);
        }

        private void OpenBtn_Click(object sender, EventArgs e)
        {
            try { System.Diagnostics.Process.Start(Page); }
            catch { MessageBox.Show("Unable to open web browser."); }
            Close();
        }

        // Shown modeless, the dialog is not closed by its DialogResult.
        private void NotNowBtn_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
