namespace TaskbarDockUI.Services.WelcomeScreenDisplay {
    public class Service {
        public static void Start() {
            if (!TaskbarDock.InstallationSettings.ShowedWelcomeScreen) {
                TaskbarDock.ShellIntegrationInterface.ConnectionEstablished += delegate {
                    TaskbarDock.Utils.QuickTimer(100, delegate {
                        // run our process after a small delay - we don't want the Welcome Screen showing while we're animating in or anything...
                        try { System.Diagnostics.Process.Start(TaskbarDockUI.Services.Program.SettingsExe, "/welcome"); } catch { }
                    });
                };
            }
            else TaskbarDock.InstallationSettings.SignalCloseInstallationDialog(true);
        }
        public static void Stop() {
            
        }
    }
}
