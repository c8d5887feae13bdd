/*
 * Keeps a borderless, fully transparent, non-activating tool window tied to another form and
 * placed in the z-order directly behind a given window handle. The constructor configures the
 * window and copies the followed form's bounds once. It also subscribes to that form, so this
 * window closes with it and shows only while that form is visible and desktop composition is on.
 * WndProc rewrites every position change so the window stays behind StayBehindHandle, and
 * UpdateBlurZOrder applies that placement again on demand.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace RenvaVex.Common.Skinning
{
    public class BlurBackroundWindow : Form
    {
        Form FollowForm;
        IntPtr StayBehindHandle;
        public BlurBackroundWindow(Form FollowForm, IntPtr StayBehindHandle)
        {
            this.StayBehindHandle = StayBehindHandle;

            this.AutoScaleMode = AutoScaleMode.None;
            this.ControlBox = false;
            this.BackColor = Color.Black;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Text = " ";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Opacity = 0;
            this.StartPosition = FormStartPosition.Manual;

            int AttributeValue;
            AttributeValue = 1;
            // Keeps the window out of Aero Peek previews; the second attribute sets its non-client
            // rendering policy.
            Win32.DwmSetWindowAttribute(this.Handle, Win32.DWMWA_EXCLUDED_FROM_PEEK, ref AttributeValue, 4);
            AttributeValue = 2;
            Win32.DwmSetWindowAttribute(this.Handle, Win32.DWMWA_NCRENDERING_POLICY, ref AttributeValue, 4);

            // Message 134 is posted with wParam 1. WndProc answers that message by calling
            // DefWindowProc with wParam forced to 1, skipping the form's own handling.
            Win32.PostMessage(this.Handle, 134, (IntPtr)1, (IntPtr)0);

            this.FollowForm = FollowForm;

            // If the event arrives on another thread, Close is marshalled through Invoke. Any
            // exception is swallowed, so it cannot interrupt the followed form's closing.
            FollowForm.FormClosing += new FormClosingEventHandler(delegate(object sender, FormClosingEventArgs e)
            {
                try
                {
                    if (this.IsDisposed) return;
                    if (this.InvokeRequired) this.Invoke(
                        (MethodInvoker)(() => { try { this.Close(); } catch { } })
                        );
                    else this.Close();
                }
                catch { }
            });

            FollowForm.Activated += new EventHandler(delegate(object sender, EventArgs e)
            {
                if (this.IsDisposed) return;
                UpdateZOrder();
            });

            Visible = this.FollowForm.Visible && TaskbarDock.DWM.IsCompositionEnabled;

            FollowForm.VisibleChanged += new EventHandler(delegate(object sender, EventArgs e)
            {
                try
                {
                    if (this.IsDisposed) return;
                    bool NewVis = this.FollowForm.Visible && TaskbarDock.DWM.IsCompositionEnabled;
                    if (this.Visible != NewVis) this.Visible = NewVis;
                }
                catch { }
            });

            this.UpdateZOrder();
            this.Bounds = FollowForm.Bounds;
        }

        /// <summary>
        /// Inserting after StayBehindHandle puts this window directly beneath it; size, position
        /// and activation are left alone.
        /// </summary>
        public void UpdateBlurZOrder()
        {
            try
            {
                if (this.IsDisposed) return;
                if (TaskbarDock.DWM.IsCompositionEnabled)
                    Win32.SetWindowPos(this.Handle, StayBehindHandle, 0, 0, 0, 0, Win32.SWP_NOOWNERZORDER | Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
            }
            catch { }
        }

        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // System close requests are ignored, so the window closes only through code such as
            // the followed form's closing handler.
            if (m.Msg == Win32.WM_SYSCOMMAND)
                if ((int)m.WParam == Win32.SC_CLOSE) return;

            // Every move or resize also places the window behind StayBehindHandle. The OR followed
            // by XOR always clears SWP_NOZORDER, whatever flags came in, so the new insert-after
            // handle is honoured.
            if (m.Msg == Win32.WM_WINDOWPOSCHANGING)
            {
                Win32.WINDOWPOS wp = (Win32.WINDOWPOS)m.GetLParam(typeof(Win32.WINDOWPOS));
                try
                {
                    wp.HWNDAfterInsert = StayBehindHandle;
                    wp.flags = wp.flags | Win32.SWP_NOZORDER;
                    wp.flags = wp.flags ^ Win32.SWP_NOZORDER;
                }
                catch { }
                Marshal.StructureToPtr(wp, m.LParam, true); //update the message
            }
            if (m.Msg == 134)
            {
                m.WParam = (IntPtr)1;
                m.Result = Win32.DefWindowProc(m.HWnd, m.Msg, m.WParam, m.LParam);
            }
            else base.WndProc(ref m);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams baseParams = base.CreateParams;
                // The style is replaced outright with one fixed value instead of being added to
                // the base style.
                baseParams.Style = unchecked((int)(0x80000000));

                // The tool window style keeps the window off the taskbar and the Alt+Tab list, and
                // topmost keeps it above normal windows.
                baseParams.ExStyle |= (Int32)(
                    Win32.WS_EX_TOPMOST |
                    Win32.WS_EX_TOOLWINDOW
                    );

                baseParams.ExStyle |= (int)Win32.WS_EX_NOACTIVATE;
                return baseParams;
            }
        }
    }
}
