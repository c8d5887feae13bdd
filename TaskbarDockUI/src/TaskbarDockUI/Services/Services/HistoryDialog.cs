/*
 * Shows the update history in a read-only dialog. The constructor creates the handle and starts a
 * background thread, which fetches the latest update data and posts the text to the UI thread with
 * BeginInvoke. OnClosed sets IsClosed so the worker can skip the update for a closed dialog.
 */
using System;
using System.Net.Cache;
using System.Windows;
using System.Windows.Forms;
using System.Threading;

using TaskbarDock;

using RenvaVex.Common;

namespace TaskbarDockUI.Services.Services
{
	public partial class HistoryDialog : System.Windows.Forms.Form
	{
		private Thread Worker = null;
		private bool IsClosed = false;
        
		public HistoryDialog()
		{
			InitializeComponent();
			UpdateText.Select(0, 0);
			OKBtn.Focus();

			// Made before the worker starts, so that its BeginInvoke has a window to post to.
			CreateHandle();
			Worker = new Thread(new ThreadStart(ThreadWorkerFn));
			Worker.IsBackground = true;
			Worker.Start();

		}
		
		private void ThreadWorkerFn()
		{
			try
			{

				if (IsClosed || this.IsDisposed) return;

				string NewText = "Unable to retrieve at this time. Please try again.";

				var UpdateData = UpdateChecking.RetrieveUpdateData_Latest();
				// The three Replace calls first turn CRLF and lone CR into LF, then every LF into
				// CRLF, so "a\rb\nc" becomes "a\r\nb\r\nc" for the multiline TextBox.
				if (UpdateData != null && UpdateData.History != null)
					NewText = UpdateData.History.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

				if (IsClosed || this.IsDisposed) return;
				this.BeginInvoke(new MethodInvoker(delegate
				{
					UpdateText.ForeColor = System.Drawing.Color.Black;
					UpdateText.Text = NewText;
					UpdateText.Select(0, 0);
				}));

			}
			catch {}
		}
		protected override void OnClosed(System.EventArgs e)
		{
			IsClosed = true;
			
			base.OnClosed(e);
		}
		
		void OKBtn_Click(object sender, System.EventArgs e)
		{
			Close();
		}
	}
}
