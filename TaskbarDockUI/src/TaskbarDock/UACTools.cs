using System;
using System.Security.Principal;
using RenvaVex.Common;

namespace TaskbarDock
{
    public static class UACTools
    {
        /// <summary>
        /// True when UAC is switched on (EnableLUA), or when this process runs without
        /// administrator rights; in either case elevated programs live apart from this process.
        /// </summary>
        public static bool IsUACEnabled_OrIsStandardUser()
        {
            try
            {
                if (RegistryUtils.LoadLM(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1) != 0) return true;
            }
            catch { }
            return !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
