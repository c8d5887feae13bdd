using System.Runtime.InteropServices;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// What scripts in the update page may call through window.external.
    /// </summary>
    [ComVisible(true)]
    public interface IWebBrowserScripts
    {
        void DoMessageBox(string text, string title);
        void Close();
        bool OpenNewWebpage(string Page);
        int GetBuildNumber();
        void NeverTellMeAgain();
    }
}
