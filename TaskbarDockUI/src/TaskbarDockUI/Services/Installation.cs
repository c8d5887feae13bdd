using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using RenvaVex.Common;
using TaskbarDock;
using TaskbarDockUI.Services.Installer;

namespace TaskbarDockUI.Services
{
    /// <summary>
    /// The installer's steps, run by the installer and the settings through the command-line
    /// switches (elevated where they write for the machine). The Windows tools they run are only
    /// logged when they fail.
    /// </summary>
    public static class Installation
    {
        private const string UACHelperTask = "Bins-UAC-Helper";
        private const string PreloadService = "Bins-Preload-Service";

        /// <summary>
        /// The Start menu entry, named like the startup entry.
        /// </summary>
        internal static string StartMenuLinkPath
        {
            get { return Path.Combine(InstallationSettings.ShellFolder(Environment.SpecialFolder.Programs, Path.Combine("Microsoft", "Windows", "Start Menu", "Programs")), "Bins.lnk"); }
        }

        /// <summary>
        /// Marks the session as installed (startup notices stay quiet, an earlier uninstall no
        /// longer keeps the service from starting), records the installation and registers it.
        /// </summary>
        public static void Install()
        {
            Win32.GlobalKillAtom("TaskbarDock::Uninstalled");
            Win32.GlobalAddAtom("TaskbarDock::InstalledThisSession");

            if (Settings.InstallKey == "") Settings.InstallKey = Guid.NewGuid().ToString();
            if (Settings.DateInstalled == DateTime.MinValue) Settings.DateInstalled = DateTime.Now;

            Register();
            if (CreateStartMenuLink()) Settings.StartMenuEntryCreated = true;
        }

        public static void Register()
        {
            InstallationSettings.CreateStartupEntry();
        }

        /// <summary>
        /// Compiles this exe to native code with the framework's ngen.
        /// </summary>
        public static void NGen()
        {
            RunTool(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "ngen.exe"), "install \"" + Application.ExecutablePath + "\" /nologo /silent");
        }

        public static void LoadDllInExplorer()
        {
            LoadDllInExplorerViaHook(true);
        }

        /// <summary>
        /// Starts the loader, whose hook loads the shell part into Explorer, unless it is loaded
        /// already (its TaskbarDockServer window exists); WaitForLoad waits up to 10 s for it.
        /// </summary>
        public static void LoadDllInExplorerViaHook(bool WaitForLoad)
        {
            if (InstallationSettings.IsLoaded) return;
            string Loader = Path.Combine(Utils.CurrentFolder, "TaskbarDockLoader" + (Utils.Is64BitMode() ? "64" : "32") + ".dll");
            try
            {
                Process.Start("rundll32", "\"" + Loader + "\",StartBins");
            }
            catch (Exception ex)
            {
                Error.Log("Unable to load into Explorer", ex);
                return;
            }
            DateTime Started = DateTime.Now;
            while (WaitForLoad && !InstallationSettings.IsLoaded && (DateTime.Now - Started).TotalSeconds < 10) Thread.Sleep(100);
        }

        /// <summary>
        /// Returns true when the link was written. The launcher is looked for as the startup entry
        /// looks for it: one folder up, then beside this exe.
        /// </summary>
        public static bool CreateStartMenuLink()
        {
            try
            {
                string Launcher = Path.Combine(new DirectoryInfo(Utils.CurrentFolder).Parent.FullName, "BinsLauncher.exe");
                if (!File.Exists(Launcher)) Launcher = Path.Combine(Utils.CurrentFolder, "BinsLauncher.exe");
                if (!File.Exists(Launcher)) return false;
                ShellLinks.CreateLinkBasic_WithModelID(StartMenuLinkPath, Launcher, new FileInfo(Launcher).DirectoryName, "", TaskbarDock.Constants.IDs.ModelID);
                return true;
            }
            catch (Exception ex)
            {
                Error.Log("Failure creating start menu link", ex);
            }
            return false;
        }

        /// <summary>
        /// Asks the restart helper inside Explorer to restart it (ExplorerRestarter).
        /// </summary>
        public static void RestartExplorer()
        {
            if (ExplorerRestarter.LoadExplorerRestarter(Utils.CurrentFolder) == IntPtr.Zero)
                Error.Log("Installation", "Unable to restart Explorer");
        }

        /// <summary>
        /// The scheduled task that Program.StartElevatedHooks runs: this exe with /elevatedhooks at
        /// the highest run level, started on demand only.
        /// </summary>
        public static void InstallUACHelper()
        {
            RunTool("schtasks.exe", "/Create /F /TN \"" + UACHelperTask + "\" /TR \"\\\"" + Application.ExecutablePath + "\\\" /elevatedhooks\" /SC ONCE /ST 00:00 /RL HIGHEST");
        }

        public static void UninstallUACHelper()
        {
            RunTool("schtasks.exe", "/Delete /F /TN \"" + UACHelperTask + "\"");
        }

        public static void InstallPreloadService()
        {
            RunTool("sc.exe", "create " + PreloadService + " binPath= \"" + Path.Combine(Utils.CurrentFolder, "BinsPreloadService.exe") + "\" start= auto DisplayName= \"Bins Preload Service\"");
            RunTool("sc.exe", "start " + PreloadService);
        }

        public static void UninstallPreloadService()
        {
            RunTool("sc.exe", "stop " + PreloadService);
            RunTool("sc.exe", "delete " + PreloadService);
        }

        /// <summary>
        /// Registers the codec the help video needs; Silent keeps regsvr32 from showing its result.
        /// </summary>
        public static void InstallHelpVideoCodec(bool Silent)
        {
            RunTool("regsvr32.exe", (Silent ? "/s " : "") + "\"" + Path.Combine(Utils.CurrentFolder, "HelpVideoCodec.ax") + "\"");
        }

        /// <summary>
        /// Resets the data folder and everything in it to the permissions it inherits, undoing
        /// what an elevated process may have left there.
        /// </summary>
        public static void ResetDataFolderPermissions()
        {
            RunTool("icacls.exe", "\"" + TaskbarDock.Constants.Directories.BinnyAppData + "\" /reset /T /C /Q");
        }

        /// <summary>
        /// Runs a Windows tool without a window and waits for it; a failure to start or a non-zero
        /// exit code is logged.
        /// </summary>
        private static void RunTool(string FileName, string Arguments)
        {
            try
            {
                Process Tool = Process.Start(new ProcessStartInfo { CreateNoWindow = true, UseShellExecute = false, FileName = FileName, Arguments = Arguments });
                Tool.WaitForExit();
                if (Tool.ExitCode != 0) Error.Log("Installation", FileName + " " + Arguments + " exited with " + Tool.ExitCode);
            }
            catch (Exception ex)
            {
                Error.Log("Unable to run " + FileName + " " + Arguments, ex);
            }
        }
    }
}
