using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDock.Installer;

namespace TaskbarDockUI.Services
{
    public static class Uninstallation
    {
        public static void UnRegister()
        {
            InstallationSettings.DeleteStartupEntry();
        }

        /// <summary>
        /// Deletes the user's settings: the program's registry key and the settings folders. The
        /// bins' links and the activation are kept.
        /// </summary>
        public static void ClearSettings()
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(TaskbarDock.Constants.Registry.Binny, false);
            }
            catch (Exception ex)
            {
                Error.Log("Unable to clear registry settings", ex);
            }
            string[] Folders = new[]
            {
                TaskbarDock.Constants.Directories.SettingsFolders.TaskbarPinnedAppIcons,
                TaskbarDock.Constants.Directories.SettingsFolders.TaskbarPinnedAppBadges,
                TaskbarDock.Constants.Directories.SettingsFolders.TaskbarPinnedAppSettings,
                TaskbarDock.Constants.Directories.SettingsFolders.TaskbarPinnedAppIconOverlays,
                TaskbarDock.Constants.Directories.SettingsFolders.MenuOrder
            };
            foreach (string Folder in Folders)
            {
                try
                {
                    if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
                }
                catch (Exception ex)
                {
                    Error.Log("Unable to clear settings folder " + Folder, ex);
                }
            }
            Settings.ClearCachedSettings();
        }

        /// <summary>
        /// Ends Bins for this session and removes what installation and registration added; with
        /// RestartExplorer, Explorer is restarted to unload the shell part. ShowProgress shows the
        /// UninstallationProgress window while the steps run.
        /// </summary>
        public static void Uninstall(bool ShowProgress, bool RestartExplorer)
        {
            if (!ShowProgress)
            {
                UninstallSteps(null, RestartExplorer);
                return;
            }
            UninstallationProgress Progress = new UninstallationProgress();
            new Thread(() => UninstallSteps(Progress, RestartExplorer)) { IsBackground = true }.Start();
            Application.Run(Progress);
        }

        private static void UninstallSteps(UninstallationProgress Progress, bool RestartExplorer)
        {
            try
            {
                // The atom keeps the service from starting again until logoff.
                Win32.GlobalAddAtom("TaskbarDock::Uninstalled");

                if (Progress != null) Progress.InstallingMessage = "Closing Bins...";
                Program.ExitOtherCopies();
                Thread.Sleep(2500);

                if (Progress != null) Progress.InstallingMessage = "Removing Bins from startup...";
                UnRegister();
                Installation.UninstallUACHelper();
                Installation.UninstallPreloadService();
                if (File.Exists(Installation.StartMenuLinkPath)) File.Delete(Installation.StartMenuLinkPath);

                if (RestartExplorer)
                {
                    if (Progress != null) Progress.InstallingMessage = "Restarting Explorer...";
                    Installation.RestartExplorer();
                }
            }
            catch (Exception ex)
            {
                Error.Log("Failure during uninstallation", ex);
            }
            if (Progress != null) Progress.KeepOpen = false;
        }
    }
}
