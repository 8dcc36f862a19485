using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace syrerio
{
    internal static class LauncherWindowLifecycle
    {
        internal static void OpenDashboard(Window login, Window dashboard)
        {
            Application.Current.MainWindow = dashboard;
            dashboard.Show();
            login.Close();
        }
        internal static void HideForPrivateGame(Window owner) => owner.Hide();
        internal static void Restore(Window owner)
        {
            if (!owner.IsVisible) owner.Show();
            owner.Activate();
        }
        internal static void CloseForGame(Window owner, Task gameLifetime)
        {
            var app = Application.Current;
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var windows = app.Windows.Cast<Window>().ToArray();
            foreach (var window in windows)
                window.Close();
            if (owner is not null && !windows.Contains(owner))
                owner.Close();
            _ = ShutdownAfterGameAsync(app, gameLifetime);
        }
        private static async Task ShutdownAfterGameAsync(Application app, Task gameLifetime)
        {
            try { await gameLifetime; } catch { }
            if (app.Dispatcher.HasShutdownStarted) return;
            await app.Dispatcher.InvokeAsync(() =>
            {
                if (app.Windows.Count == 0) app.Shutdown();
            });
        }
    }
}
