using System;

namespace TaskbarDockUI.Services
{
    public static class Uninstallation
    {
        public static void UnRegister() { throw new NotImplementedException("issue 7"); }
        public static void ClearSettings() { throw new NotImplementedException("issue 7"); }
        public static void Uninstall(bool Param1, bool Param2) { throw new NotImplementedException("issue 7"); }
    }
}
