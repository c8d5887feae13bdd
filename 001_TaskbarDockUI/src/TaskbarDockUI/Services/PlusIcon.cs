using System;

namespace TaskbarDockUI.Services
{
    public static class PlusIcon
    {
        public static void Create() { throw new NotImplementedException("issue 5"); }
    }
}
