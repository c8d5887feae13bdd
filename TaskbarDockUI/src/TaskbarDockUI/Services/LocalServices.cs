/*
 * Start launches the local services and soliciting routines one after another, in this fixed
 * order. Stop shuts down only the group icon, tooltip and drag-hover services. The other services
 * started here have no matching call in Stop.
 */
namespace TaskbarDockUI.Services {
    internal static class LocalServices {
        public static void Start() {
            GroupIcons.Service.Start();
            TaskbarDragHoverDetection.Service.Start();
            AeroPeekOffset.Service.Start();
            Tooltips.Service.Start();
            PlusIcon.Create();
            WelcomeScreenDisplay.Service.Start();
            UsageStatsService.Start();
            FeedbackSoliciting.Start();
            SurveySoliciting.Start();
            UpdateChecking.StartAutoUpdateChecking();
        }
        
        public static void Stop() {
            GroupIcons.Service.Stop();
            Tooltips.Service.Stop();
            TaskbarDragHoverDetection.Service.Stop();
        }
    }
}
