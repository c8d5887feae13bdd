using System;
using System.Drawing;
using System.Windows.Forms;
using RenvaVex.Common;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// The small "+" that sits on the taskbar's Start button. Its window is marked with the
    /// TaskbarDockPlus property (for mouseover tests) and published on Shell_TrayWnd as
    /// TaskbarDock::PlusIcon::hwnd, where the shell integration keeps it above the Start button.
    /// It is shown only when the ShowPlusButton setting is on.
    /// </summary>
    public static class PlusIcon
    {
        private static Form Icon;

        public static void Create()
        {
            if (Icon != null || !TaskbarDock.Settings.ShowPlusButton) return;
            Icon = new Form();
            Icon.FormBorderStyle = FormBorderStyle.None;
            Icon.ShowInTaskbar = false;
            Icon.StartPosition = FormStartPosition.Manual;
            Icon.Size = new Size(12, 12);
            Icon.BackColor = Color.Black;
            Icon.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.FillRectangle(Brushes.White, 5, 1, 2, 10);
                e.Graphics.FillRectangle(Brushes.White, 1, 5, 10, 2);
            };
            Win32.Rect Start = new Win32.Rect();
            if (Win32.GetWindowRect(Win32.FindWindow("Button", "Start"), ref Start))
                Icon.Location = new Point(Start.right - Icon.Width, Start.top);
            Win32.SetProp(Icon.Handle, "TaskbarDockPlus", (IntPtr)1);
            Win32.SetProp(Win32.FindWindow("Shell_TrayWnd", ""), "TaskbarDock::PlusIcon::hwnd", Icon.Handle);
            Icon.Show();
        }
    }
}
