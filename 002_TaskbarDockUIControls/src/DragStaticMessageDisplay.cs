using System;

namespace TaskbarDockUI.Controls
{
    public static class DragStaticMessageDisplay
    {
        public static void ShowStaticMessageDisplay() { throw new NotImplementedException("issue 5"); }
    }
}
