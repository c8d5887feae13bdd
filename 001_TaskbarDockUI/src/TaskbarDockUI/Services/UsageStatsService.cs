using System;

namespace TaskbarDockUI.Services
{
    public static class UsageStatsService
    {
        public static void Start() { throw new NotImplementedException("issue 7"); }
        public static void SaveTodaysData() { throw new NotImplementedException("issue 7"); }
        public static void ClearPreviousPostData() { throw new NotImplementedException("issue 7"); }
    }
}
