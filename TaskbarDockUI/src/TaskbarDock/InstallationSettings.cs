/*
 * Stores installation and first-run settings in the registry and manages the program's start-up
 * registration. Per-user values go through the CU helpers and machine-wide values through the LM
 * helpers, mostly under Constants.Registry.Binny_Installation. Two flags are copied over from the
 * Constants.Registry.Binny key when read. Other members detect the running server window, signal
 * an installation dialog with posted window messages, and add or remove both a Run registry value
 * and a Startup-folder shortcut for BinsLauncher.exe.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Security;
using TaskbarDock.ShellUtils;
using RenvaVex.Common;

namespace TaskbarDock
{
    public static class InstallationSettings
    {
        public static bool ShowedWelcomeScreen
        {
            get
            {
                // A true value under the Binny key is copied to the installation key through the
                // setter on each read; the getter does not remove it.
                if (RegistryUtils.LoadCU(Constants.Registry.Binny, "ShowedWelcomeScreen", false)) //Legacy code
                    InstallationSettings.ShowedWelcomeScreen = true;
                return RegistryUtils.LoadCU(Constants.Registry.Binny_Installation, "ShowedWelcomeScreen", false);
            }
            set
            {
                // Only true is stored. False deletes the value from both keys, so the copying in
                // the getter can't bring it back.
                if (value) RegistryUtils.SaveCU(Constants.Registry.Binny_Installation, "ShowedWelcomeScreen", value);
                else
                {
                    RegistryUtils.DeleteValueCU(Constants.Registry.Binny, "ShowedWelcomeScreen");
                    RegistryUtils.DeleteValueCU(Constants.Registry.Binny_Installation, "ShowedWelcomeScreen");
                }
            }
        }

        public static bool AgreedToEULA
        {
            get
            {
                // Same copying for the machine-wide flag. The setter never clears the Binny key,
                // so while that value is true, every read writes true again and returns it.
                if (RegistryUtils.LoadLM(Constants.Registry.Binny, "AgreedToEULA", false))
                    InstallationSettings.AgreedToEULA = true;
                return RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "AgreedToEULA", false);
            }
            set
            {
                // False is written as a value rather than deleted.
                RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "AgreedToEULA", value);
            }
        }

        public static string BaseInstallDirectory
        {
            get
            {
                // Reads return an empty string, or 0 for InstallVersion, when the value is absent.
                return RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "BaseInstallDirectory", "");
            }
            set
            {
                RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "BaseInstallDirectory", value);
            }
        }

        public static int InstallVersion
        {
            get
            {
                return RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "InstallVersion", 0);
            }
            set
            {
                RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "InstallVersion", value);
            }
        }

        public static string InstallDirectory
        {
            get
            {
                return RegistryUtils.LoadLM(Constants.Registry.Binny_Installation, "InstallDirectory", "");
            }
            set
            {
                RegistryUtils.SaveLM(Constants.Registry.Binny_Installation, "InstallDirectory", value);
            }
        }

        public static string InstallationCommand
        {
            get
            {
                return RegistryUtils.LoadCU(Constants.Registry.Binny_Installation, "InstallationCommand", "");
            }
            set
            {
                RegistryUtils.SaveCU(Constants.Registry.Binny_Installation, "InstallationCommand", value);
            }
        }

        public static string InstallationCommandParams
        {
            get
            {
                return RegistryUtils.LoadCU(Constants.Registry.Binny_Installation, "InstallationCommandParams", "");
            }
            set
            {
                RegistryUtils.SaveCU(Constants.Registry.Binny_Installation, "InstallationCommandParams", value);
            }
        }

        public static bool IsLoaded
        {
            get
            {
                // True when FindWindow_NoName finds a window for the class name TaskbarDockServer.
                return Win32.FindWindow_NoName("TaskbarDockServer", IntPtr.Zero) != IntPtr.Zero;
            }
        }

        /// <summary>
        /// Posts WM_USER + 3211 to show the completion dialog, or WM_USER + 3210 otherwise, to the
        /// first top-level window carrying the TaskbarDock::InstallationWindow property. With no
        /// such window nothing is sent, and PostMessage does not wait for the dialog to handle the
        /// message.
        /// </summary>
        public static void SignalCloseInstallationDialog(bool ShowInstallationCompleteDialog)
        {
            IntPtr InstallationDialog = IntPtr.Zero;

            Win32.EnumWindows(
                new RenvaVex.Common.Win32.EnumWindowsProc(
                delegate(IntPtr hwnd, IntPtr lParam)
                {
                    // Returning false stops EnumWindows at the first match.
                    if (Win32.GetProp(hwnd, "TaskbarDock::InstallationWindow") == IntPtr.Zero)
                        return true;
                    InstallationDialog = hwnd;
                    return false;
                }), IntPtr.Zero);


            if (InstallationDialog == IntPtr.Zero) return;
            if (ShowInstallationCompleteDialog)
                Win32.PostMessage(InstallationDialog, Win32.WM_USER + 3211, IntPtr.Zero, IntPtr.Zero);
            else
                Win32.PostMessage(InstallationDialog, Win32.WM_USER + 3210, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Computed on first use and reused for the rest of the process; later changes to the
        /// folder aren't seen.
        /// </summary>
        static string StartupLinkPathCached = null;
        public static string StartupLinkPath
        {
            get
            {
                if (StartupLinkPathCached != null) return StartupLinkPathCached;
                // When the Startup folder path is empty, this falls back to ApplicationData plus
                // Microsoft\Windows\Start Menu\Programs\Startup, then appends Bins.lnk.
                StartupLinkPathCached = Path.Combine(ShellFolder(Environment.SpecialFolder.Startup, Path.Combine("Microsoft", "Windows", "Start Menu", "Programs", "Startup")), "Bins.lnk");
                return StartupLinkPathCached;
            }
        }

        /// <summary>
        /// The shell folder, or, when the framework gives none (Mono), the folder under the roaming
        /// application data where Windows lays it out, created when missing.
        /// </summary>
        public static string ShellFolder(Environment.SpecialFolder Folder, string UnderApplicationData)
        {
            string Result = Environment.GetFolderPath(Folder);
            if (Result != "") return Result;
            Result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UnderApplicationData);
            // CreateDirectory succeeds when the folder already exists, so the fallback can run
            // repeatedly.
            Directory.CreateDirectory(Result);
            return Result;
        }


        public static void CreateStartupEntry()
        {
            try
            {

                // The launcher is looked for one folder above the program's folder first, then in
                // the program's folder itself.
                string Parent = new DirectoryInfo(Utils.CurrentFolder).Parent.FullName;

                string newStartupCommand = Path.Combine(Parent, "BinsLauncher.exe");
                if (!File.Exists(newStartupCommand)) newStartupCommand = Path.Combine(Utils.CurrentFolder, "BinsLauncher.exe");
                if (!File.Exists(newStartupCommand))
                {
                    MessageBox.Show("Problem creating startup link. BinsLauncher not found.");
                    return;
                }

                string newStartupCommandArguments = "/startup";
                // The path is quoted so spaces survive, giving a value of the form
                // "folder\BinsLauncher.exe" /startup.
                string newStartupCommandWithParams = "\"" + newStartupCommand + "\" " + newStartupCommandArguments;
                // Start-up is registered twice: as the Run value named Bins through SaveLM, and as
                // a Startup-folder shortcut with the same target, arguments, working folder and
                // Constants.IDs.ModelID.
                RegistryUtils.SaveLM("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "Bins", newStartupCommandWithParams);
                string newStartupCommandWorkingDirectory = new System.IO.FileInfo(newStartupCommand).DirectoryName;
                ShellLinks.CreateLinkBasic_WithModelID(InstallationSettings.StartupLinkPath, newStartupCommand, newStartupCommandWorkingDirectory, newStartupCommandArguments, Constants.IDs.ModelID);

            }
            catch (Exception ex)
            {
                // Failures are logged and reported to the user, not thrown.
                Error.Log("Failure creating startup link", ex);
                MessageBox.Show("Could not create startup link. Please try again.");
            }
        }

        public static void DeleteStartupEntry()
        {
            try
            {
                // Removes both registrations made by CreateStartupEntry; a missing shortcut is
                // skipped.
                if (File.Exists(InstallationSettings.StartupLinkPath))
                    File.Delete(InstallationSettings.StartupLinkPath);

                RegistryUtils.DeleteValueLM("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "Bins");
            }
            catch (Exception ex)
            {
                Error.Log("Failure deleting startup link", ex);
                MessageBox.Show("Could not delete startup link. Please try again.");
            }
        }
    }
}
