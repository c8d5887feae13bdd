using System;
using System.Drawing;
using System.Windows.Forms;
using RenvaVex.Common;

namespace TaskbarDockUI.Controls
{
    /// <summary>
    /// While something is dragged over the taskbar (it blocks its own mouse messages then), a small
    /// static message just above the pointer says what a drop does, until the mouse buttons are released.
    /// </summary>
    public static class DragStaticMessageDisplay
    {
        private const string Message = "Drop on a pinned button to add it to that button's bin";
        private static MessageForm Display;

        public static void ShowStaticMessageDisplay()
        {
            if (Display != null) return;
            Display = new MessageForm();
            Display.Text = Message;
            Display.FormBorderStyle = FormBorderStyle.None;
            Display.ShowInTaskbar = false;
            Display.StartPosition = FormStartPosition.Manual;
            Display.TopMost = true;
            Display.BackColor = SystemColors.Info;
            Display.Size = TextRenderer.MeasureText(Message, Display.Font) + new Size(8, 6);
            Display.Location = Cursor.Position - new Size(Display.Width / 2, Display.Height + 4);
            Display.Paint += delegate(object sender, PaintEventArgs e)
            {
                TextRenderer.DrawText(e.Graphics, Message, Display.Font, Display.ClientRectangle, SystemColors.InfoText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            Timer Poll = new Timer();
            Poll.Interval = 50;
            Poll.Tick += delegate(object sender, EventArgs e)
            {
                if (Win32.IsKeyDown(Keys.LButton) || Win32.IsKeyDown(Keys.RButton)) return;
                Poll.Dispose();
                Display.Close();
                Display = null;
            };
            Display.Show();
            Poll.Start();
        }

        private class MessageForm : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams Params = base.CreateParams;
                    Params.ExStyle |= (int)(Win32.WS_EX_NOACTIVATE | Win32.WS_EX_TOOLWINDOW);
                    return Params;
                }
            }
        }
    }
}
