using System;

namespace TaskbarDockUI.Services
{
    public static class FeedbackSoliciting
    {
        public static void Start() { throw new NotImplementedException("issue 7"); }
    }
}
