using TaskbarDock;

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
            SolicitingDialog.AskWhenDue(IsDue, () => Settings.SurveyDialogShown = 1,
                () => new SolicitingDialog(Properties.Resources.Survey, "Help shape the next version of Bins",
                    "Would you take a few minutes to answer a short survey about how you use Bins?",
                    "Take the survey", "http://www.product-vendor.example/bins/survey.aspx?inapp"));
        }

        internal static bool IsDue()
        {
            return SolicitingDialog.IsDue(Settings.SurveyDialogShown, DaysAfterInstall);
        }
    }
}
