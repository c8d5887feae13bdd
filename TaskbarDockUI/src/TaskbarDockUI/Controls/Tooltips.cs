namespace TaskbarDockUI.Controls
{
    public static class Tooltips
    {
        /// <summary>
        /// Labels are decided item by item by the tooltips service as the taskbar changes, so
        /// there is nothing to prepare ahead of them.
        /// </summary>
        public static void Startup() { }
    }
}
