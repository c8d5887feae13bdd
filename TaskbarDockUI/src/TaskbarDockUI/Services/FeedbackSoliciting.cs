using TaskbarDock;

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
            SolicitingDialog.AskWhenDue(IsDue, () => Settings.FeedbackDialogShown = 1,
                () => new SolicitingDialog(Properties.Resources.Feedback, "How do you like Bins so far?",
                    "You have been using Bins for a while now. We would love to hear what you think of it, and what we could do better.",
                    "Share feedback", "http://feedback.product-vendor.example?inapp"));
        }

        internal static bool IsDue()
        {
            return SolicitingDialog.IsDue(Settings.FeedbackDialogShown, DaysAfterInstall);
        }
    }
}
