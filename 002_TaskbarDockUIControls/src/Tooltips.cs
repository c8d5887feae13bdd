using System;

namespace TaskbarDockUI.Controls
{
    public static class Tooltips
    {
        public static void Startup() { throw new NotImplementedException("issue 5"); }
    }
}
