/*
 * Writes trace messages only while a per-user registry flag enables them, reading the flag at most
 * once every ten seconds.
 */
using System.Diagnostics;
using RenvaVex.Common;
using Microsoft.Win32;

namespace TaskbarDock
{
    //A streamlined wrapper for the debug output tool, but only displays if there is a debug flag in the registery. Lets us monitor both release and debug versions without asking for a second copy of the program.
    public static class TraceLog
    {
        public static bool ShowDebugOutput
        {
            get
            {
                // Check 10 sec cache
                if (Win32.GetTickCount64() - ShowDebugOutput_Updated < 10 * 1000)
                    return _ShowDebugOutput;

                // The timestamp is set before the registry read, so a failed or missing read is
                // also cached for ten seconds and the previous value is returned.
                ShowDebugOutput_Updated = Win32.GetTickCount64();

                // Check registry
                try
                {
                    // Opened writable so a missing Debug value can be created as "0"; a missing
                    // key leaves the flag as it was.
                    RegistryKey Reg = Registry.CurrentUser.OpenSubKey("SOFTWARE\\evtaNo", true);
                    if (Reg != null)
                    {
                        try
                        {
                            object valueObj = Reg.GetValue("Debug");
                            if (valueObj == null)
                                Reg.SetValue("Debug", "0");
                            else
                                _ShowDebugOutput = ((string)valueObj) == "1";
                        }
                        catch { }
                        Reg.Close();
                    }
                }
                catch { }

                return _ShowDebugOutput;
            }
        }

        private static ulong ShowDebugOutput_Updated = 0;
        private static bool _ShowDebugOutput = false;

        public static void WriteLine(string Message)
        {
            if (ShowDebugOutput)
                Trace.WriteLine(Message);
        }
    }
}
