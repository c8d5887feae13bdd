using System;

namespace TaskbarDockUI.Services
{
    public static class Installation
    {
        public static void Install() { throw new NotImplementedException("issue 7"); }
        public static void Register() { throw new NotImplementedException("issue 7"); }
        public static void NGen() { throw new NotImplementedException("issue 7"); }
        public static void LoadDllInExplorer() { throw new NotImplementedException("issue 7"); }
        public static void LoadDllInExplorerViaHook(bool Param) { throw new NotImplementedException("issue 7"); }
        public static bool CreateStartMenuLink() { throw new NotImplementedException("issue 7"); }
        public static void RestartExplorer() { throw new NotImplementedException("issue 7"); }
        public static void InstallUACHelper() { throw new NotImplementedException("issue 7"); }
        public static void UninstallUACHelper() { throw new NotImplementedException("issue 7"); }
        public static void InstallPreloadService() { throw new NotImplementedException("issue 7"); }
        public static void UninstallPreloadService() { throw new NotImplementedException("issue 7"); }
        public static void InstallHelpVideoCodec(bool Param) { throw new NotImplementedException("issue 7"); }
        public static void ResetDataFolderPermissions() { throw new NotImplementedException("issue 7"); }
    }
}
