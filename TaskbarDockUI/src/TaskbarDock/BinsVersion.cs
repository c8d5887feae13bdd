namespace TaskbarDock
{
    public static class BinsVersion
    {
        public const string Version = "1.0";
        public const int BUILD = 100;
        public const string BUILDDATESTRING = "2026-12-18";
    }
}
