using System;
using TaskbarDock;
using Timer = System.Windows.Forms.Timer;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// Asks once to take the survey, a month after installation, once Bins is ready.
    /// </summary>
    public static class SurveySoliciting
    {
        private const int DaysAfterInstall = 30;

        public static void Start()
        {
            Timer CheckTimer = new Timer();
            CheckTimer.Interval = 30 * 60 * 1000;
            CheckTimer.Tick += delegate
            {
                if (!IsDue()) return;
                CheckTimer.Stop();
                Settings.SurveyDialogShown = 1;
                new SolicitingDialog(Properties.Resources.Survey, "Help shape the next version of Bins",
                    "Would you take a few minutes to answer a short survey about how you use Bins?",
                    "Take the survey", "http://www.product-vendor.example/bins/survey.aspx?inapp").Show();
            };
            CheckTimer.Start();
        }

        internal static bool IsDue()
        {
            if (Settings.SurveyDialogShown != 0) return false;
            if (!ShellIntegrationInterface.TaskbarItem.IsReady) return false;
            if (Settings.DateInstalled == DateTime.MinValue) return false;
            return (DateTime.Now - Settings.DateInstalled).TotalDays >= DaysAfterInstall;
        }
    }
}
