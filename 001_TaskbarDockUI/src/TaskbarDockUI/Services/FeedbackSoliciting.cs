using System;
using TaskbarDock;
using Timer = System.Windows.Forms.Timer;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// Asks once for feedback, a week after installation, once Bins is ready.
    /// </summary>
    public static class FeedbackSoliciting
    {
        private const int DaysAfterInstall = 7;

        public static void Start()
        {
            Timer CheckTimer = new Timer();
            CheckTimer.Interval = 30 * 60 * 1000;
            CheckTimer.Tick += delegate
            {
                if (!IsDue()) return;
                CheckTimer.Stop();
                Settings.FeedbackDialogShown = 1;
                new SolicitingDialog(Properties.Resources.Feedback, "How do you like Bins so far?",
                    "You have been using Bins for a while now. We would love to hear what you think of it, and what we could do better.",
                    "Share feedback", "http://feedback.product-vendor.example?inapp").Show();
            };
            CheckTimer.Start();
        }

        internal static bool IsDue()
        {
            if (Settings.FeedbackDialogShown != 0) return false;
            if (!ShellIntegrationInterface.TaskbarItem.IsReady) return false;
            if (Settings.DateInstalled == DateTime.MinValue) return false;
            return (DateTime.Now - Settings.DateInstalled).TotalDays >= DaysAfterInstall;
        }
    }
}
