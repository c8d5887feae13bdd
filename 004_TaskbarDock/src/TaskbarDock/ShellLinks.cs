using System;

namespace TaskbarDock
{
    public static class ShellLinks
    {
        public static void CreateLinkBasic_WithModelID(string LinkPath, string TargetPath, string WorkingDirectory, string Arguments, string AppUserModelID)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
