/*
 * A topmost wait window for uninstalling that callers steer through two public fields. A 10 ms
 * timer copies InstallingMessage to the label whenever it differs from InstallingMessageLast, and
 * it closes the form once KeepOpen is false. While KeepOpen is true, OnClosing cancels every close
 * request, and the CreateParams override removes the close button. The constructor makes the
 * window a tool window kept off the taskbar and tags its handle with a named window property.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows;
using RenvaVex.Common;

namespace TaskbarDock.Installer
{
	public class UninstallationProgress : Form
	{
		// Polls for changes to the message and for the request to close
		private System.Windows.Forms.Timer UpdateTimer;
		
		public bool KeepOpen  = true;
		public string InstallingMessage  = "";
		public string InstallingMessageLast  = "";
		private Label label1;
		private ProgressBar progressBar1;
		private System.ComponentModel.IContainer components = null;
		
		public UninstallationProgress()
		{
			// Required for Windows Form Designer support.
			InitializeComponent();

            // Set after InitializeComponent, so FixedToolWindow replaces the FixedDialog border
            // chosen there.
            ShowInTaskbar = false;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;

			// Force the creation of th handle
			this.CreateControl();

			// Make it a tool window and keep it off the taskbar
			const uint GWL_EXSTYLE = 0xFFFFFFEC;
			const uint WS_EX_TOOLWINDOW = 0x80;
			const uint WS_EX_APPWINDOW = 0x40000;
			// OR-ing in both flags and then XOR-ing WS_EX_APPWINDOW leaves WS_EX_TOOLWINDOW set
			// and WS_EX_APPWINDOW cleared, whatever the old style held. For example, an old value
			// of 0x40000 becomes 0x40080, then 0x80.
			RenvaVex.Common.Win32.SetWindowLong(this.Handle, GWL_EXSTYLE, (RenvaVex.Common.Win32.GetWindowLong(this.Handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_APPWINDOW) ^ WS_EX_APPWINDOW);


			// Force the creation again
			this.CreateControl();
            RenvaVex.Common.Win32.SetProp(this.Handle, "TaskbarDock::UnInstallationWindow", new IntPtr(1));


			UpdateTimer = new System.Windows.Forms.Timer()
			{
				Interval = 10
			};
			UpdateTimer.Tick += new EventHandler(UpdateTimer_Tick);
			UpdateTimer.Start();
		}
		
		private void UpdateTimer_Tick(object sender, EventArgs e)
		{
			
			if (KeepOpen == false)
            {
				UpdateTimer.Stop();
				Close();
			}
			
			// Both strings start empty, so the designer text stays until a different message is
			// set. The comparison also keeps the label from being reassigned on every tick.
			if (InstallingMessageLast != InstallingMessage)
            {
				label1.Text = InstallingMessage;
				InstallingMessageLast = InstallingMessage;
            }

		}
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			if (KeepOpen) e.Cancel = true;
			
			base.OnClosing(e);
		}
		protected override System.Windows.Forms.CreateParams CreateParams
		{
			get
			{
				// This disables the window's close button
				const int CS_NOCLOSE = 0x200;
				CreateParams ReturnValue = base.CreateParams;
				ReturnValue.ClassStyle |= CS_NOCLOSE;
				return ReturnValue;
			}
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		void InitializeComponent()
		{ 
		this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			
			
			// 
			// label1
			// 
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.label1.Location = new System.Drawing.Point(0, 19);
			this.label1.Margin = new System.Windows.Forms.Padding(0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(250, 36);
			this.label1.TabIndex = 0;
			this.label1.Text = "Installing... please wait";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(42, 58);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(166, 23);
			this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progressBar1.TabIndex = 1;
			// 
			// Progress
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(249, 101);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label1);
			this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = TaskbarDockUI.Services.Properties.Resources.Bins;
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Progress";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Uninstalling Bins...";
			this.TopMost = true;
			this.ResumeLayout(false);
			
		}
	}
}
