using System;
using System.Windows.Forms;

namespace TaskbarDockUI.Services.Activation
{
    public class CompleteOfflineActivation : Form
    {
        public CompleteOfflineActivation(string VerificationURL)
        {
            throw new NotImplementedException("issue 6");
        }

        public static string GetUnlockBinsLinkPath()
        {
            throw new NotImplementedException("issue 6");
        }
    }
}
