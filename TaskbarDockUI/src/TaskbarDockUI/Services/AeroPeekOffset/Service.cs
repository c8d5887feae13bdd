/*
 * Animates an offset between zero and a DPI-scaled pixel value and posts each step to the window
 * of class "TaskbarDockServer". Start creates a 5 ms timer and subscribes to the global
 * flyouts-active change; Stop unsubscribes and disposes that timer, so Stop needs Start to have
 * run first. On each flyout change a target fraction of 0 or 1 is chosen, and the timer moves the
 * current fraction toward it by 0.1 per tick until they match.
 */
using System;
using System.Windows.Forms;
using TaskbarDock;
using RenvaVex.Common;

namespace TaskbarDockUI.Services.AeroPeekOffset {
    public class Service {
        const int AEROPEEK_OFFSET_TARGET = 58; // do not change - this signals the position of the server window, and must stay the same.

        public static void Start() {
            InitalizeAeroPeekOffsetService();
        }
        public static void Stop() {
            TaskbarDock.ShellIntegrationInterface.TaskbarItem.GlobalAnyFlyoutsActiveChanged -= new MethodInvoker(TaskbarItem_GlobalAnyFlyoutsActiveChanged);
            AeroPeekOffsetAnimation.Dispose();
        }

        
        /* AeroPeek Offset */
        private const double AeroPeekOffsetPercent_Step = 0.1d;
        static double AeroPeekOffsetPercent = 0;
        static double AeroPeekOffsetPercent_Target = 0;
        static System.Windows.Forms.Timer AeroPeekOffsetAnimation;
        static int AeroPeekOffsetValueTarget = (int)TaskbarDock.Utils.OvercompensateDPIRound(AEROPEEK_OFFSET_TARGET);
        static int AeroPeekOffsetValue
        {
            get
            {
                // Converts the animated fraction to pixels, e.g. fraction 0.5 with a scaled target
                // of 58 gives 29.
                return (int)(Math.Round(AeroPeekOffsetPercent * AeroPeekOffsetValueTarget));
            }
        }
        static int SetAeroPeekOffsetMessage = TaskbarDock.Constants.NotificationMessages.SetAeroPeekOffset;
        static void InitalizeAeroPeekOffsetService() {
            AeroPeekOffsetAnimation = new System.Windows.Forms.Timer(); AeroPeekOffsetAnimation.Interval = 5;
            
            AeroPeekOffsetAnimation.Tick += (object o, EventArgs e) =>
            {
                if (AeroPeekOffsetPercent < AeroPeekOffsetPercent_Target) AeroPeekOffsetPercent += AeroPeekOffsetPercent_Step;
                else if (AeroPeekOffsetPercent > AeroPeekOffsetPercent_Target) AeroPeekOffsetPercent -= AeroPeekOffsetPercent_Step;
                // The clamps make the exact equality check below work: ten additions of 0.1 give
                // 0.9999999999999999, so an eleventh step overshoots and is clamped to exactly 1.
                if (AeroPeekOffsetPercent < 0) AeroPeekOffsetPercent = 0;
                if (AeroPeekOffsetPercent > 1) AeroPeekOffsetPercent = 1;
                if (AeroPeekOffsetPercent == AeroPeekOffsetPercent_Target)
                    AeroPeekOffsetAnimation.Enabled = false;

                // The message is posted even on the tick that stops the timer, so the server
                // always receives the final value.
                Win32.PostMessage(Win32.FindWindow("TaskbarDockServer", ""),
                    SetAeroPeekOffsetMessage, (IntPtr)(AeroPeekOffsetValue), IntPtr.Zero);

            };
            TaskbarDock.ShellIntegrationInterface.TaskbarItem.GlobalAnyFlyoutsActiveChanged += new MethodInvoker(TaskbarItem_GlobalAnyFlyoutsActiveChanged);
        }

        static void TaskbarItem_GlobalAnyFlyoutsActiveChanged()
        {
            // A zero Aero Peek opacity turns animation off, so the offset jumps straight to its
            // target.
            UpdateAeroPeekOffset(TaskbarDock.ShellIntegrationInterface.TaskbarItem.GlobalAnyFlyoutsActive, TaskbarDock.ShellIntegrationInterface.AeroPeek.Opacity != 0);
        }
        static void UpdateAeroPeekOffset(bool DoOffset)
        {
            UpdateAeroPeekOffset(DoOffset, true);
        }
        static void UpdateAeroPeekOffset(bool DoOffset, bool DoAnimation)
        {
            double Target = 0;
            if (DoOffset
                && TaskbarDock.Settings.AeroPeekAbovePopupEnabled_ConsiderDWM)
                Target = 1;

            // A vertical taskbar forces the target to zero whatever the flyout state.
            if (TaskbarDock.ShellIntegrationInterface.Taskbar.Orientation == System.Windows.Forms.Orientation.Vertical)
                Target = 0;

            // Without animation the fraction is set at once, but the timer still starts if the
            // target changed, and its first tick stops it and posts the final value.
            if (!DoAnimation)
                AeroPeekOffsetPercent = Target;

            if (AeroPeekOffsetPercent_Target != Target) {
                AeroPeekOffsetPercent_Target = Target;
                
                AeroPeekOffsetAnimation.Enabled = true;
            }
        }
    }
}
