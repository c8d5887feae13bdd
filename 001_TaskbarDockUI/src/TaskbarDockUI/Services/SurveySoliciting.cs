using System;

namespace TaskbarDockUI.Services
{
    public static class SurveySoliciting
    {
        public static void Start() { throw new NotImplementedException("issue 7"); }
    }
}
