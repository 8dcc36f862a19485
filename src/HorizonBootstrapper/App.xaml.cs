/*
 * Startup runs in one of two modes. With exactly the arguments "--verify-package" and an output
 * path, it writes a JSON summary of the assembly names and loaded feed settings to that path and
 * exits with code 0. Otherwise it opens the main window and awaits its startup work. Any exception
 * from either mode shows an error dialog and exits with code 1.
 */
using System;
using System.IO;
using System.Windows;
using HorizonBootstrapper.Updating;

namespace HorizonBootstrapper
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // Both conditions must hold, so a lone "--verify-package" or any extra argument
                // falls through to the normal window startup.
                if (e.Args.Length == 2 && e.Args[0] == "--verify-package")
                {
                    var config = BootstrapConfiguration.Load(AppContext.BaseDirectory, []);
                    File.WriteAllText(
                        e.Args[1],
                        System.Text.Json.JsonSerializer.Serialize(new
                        {
                            Main = typeof(App).Assembly.GetName().Name,
                            Library = typeof(ReleaseUpdater).Assembly.GetName().Name,
                            Scheme = config.Options.FeedUri.Scheme,
                            IsPrivate = config.IsPrivate,
                            Loopback = config.Options.AllowLoopbackHttpFixture
                        }));
                    Shutdown(0);
                    // Returning here keeps the main window from being created after the shutdown
                    // request.
                    return;
                }
                var window = new MainWindow();
                await window.BeginAsync();
            }
            catch (Exception ex)
            {
                // The dialog shows only the exception message, without the stack trace.
                MessageBox.Show(
                    "Bootstrapper başlatılamadı:\n\n" + ex.Message,
                    "Horizon Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
            }
        }
    }

    /// <summary>
    /// Each string property defaults to an empty string, so an unset value is never null.
    /// </summary>
    public sealed class LauncherVersionInfo
    {
        public string latestVersion { get; set; } = string.Empty;
        public string minimumVersion { get; set; } = string.Empty;
        public string downloadUrl { get; set; } = string.Empty;
        public string sha256 { get; set; } = string.Empty;
        public string notes { get; set; } = string.Empty;
        public bool forceUpdate { get; set; }
    }
}
