using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace syrerio
{
    public class LauncherConfigResponse
    {
        public string? GirisVideosu { get; set; }
        public string? GirisLogosu { get; set; }
        public string? SolGorsel { get; set; }
        public string? ServerDurumArkaplan { get; set; }
        public List<string>? HeroBanners { get; set; }
    }

    internal static class LauncherServerTarget
    {
        internal static bool IsPrivateTest(string launcherDirectory)
        {
            var accessPath = Path.Combine(launcherDirectory, "horizon-game-access.json");
            if (File.Exists(accessPath))
            {
                using var access = JsonDocument.Parse(File.ReadAllText(accessPath));
                if (access.RootElement.TryGetProperty("mode", out var mode))
                {
                    if (mode.GetString() == "private-tunnel") return true;
                    if (mode.GetString() == "public") return false;
                }
                throw new InvalidDataException("Oyun erişim ayarı geçersiz. Launcher paketini kontrol edelim.");
            }
            var releasePath = Path.Combine(launcherDirectory, "_horizon-release.json");
            if (!File.Exists(releasePath)) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(releasePath));
            return document.RootElement.TryGetProperty("Channel", out var channel)
                && channel.GetString() == "horizon-private";
        }
        internal static string Address => IsPrivateTest(AppContext.BaseDirectory)
            ? "127.0.0.1:25570" : "mc.game-server.example:25565";
        internal static string Name => IsPrivateTest(AppContext.BaseDirectory)
            ? "ZenleZa (Test)" : "Horizon Network";
    }

    public class LauncherVersionCheckResult
    {
        public bool Success { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public bool IsForceUpdate { get; set; }
        public string Message { get; set; } = string.Empty;
        public LauncherVersionInfo? Info { get; set; }
    }

    public class LauncherVersionInfo
    {
        public string latestVersion { get; set; } = string.Empty;
        public string minimumVersion { get; set; } = string.Empty;
        public string downloadUrl { get; set; } = string.Empty;
        public string sha256 { get; set; } = string.Empty;
        public string notes { get; set; } = string.Empty;
        public bool forceUpdate { get; set; }
    }

    public static class LauncherVersionService
    {
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        public static string GetCurrentVersion()
        {
            try
            {
                string versionPath = Path.Combine(AppContext.BaseDirectory, "version.txt");

                if (File.Exists(versionPath))
                {
                    string version = File.ReadAllText(versionPath).Trim();

                    if (!string.IsNullOrWhiteSpace(version))
                        return version;
                }
            }
            catch
            {
            }

            return "1.0.0";
        }

        public static async Task<LauncherVersionCheckResult> CheckAsync()
        {
            try
            {
                string localVersion = GetCurrentVersion();
                string versionUrl = LauncherSettings.LauncherVersionUrl;

                string response = await _httpClient.GetStringAsync(versionUrl);

                var info = JsonSerializer.Deserialize<LauncherVersionInfo>(response,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                if (info == null || string.IsNullOrWhiteSpace(info.latestVersion))
                {
                    return new LauncherVersionCheckResult
                    {
                        Success = false,
                        Message = "Sürüm dosyası okunamadı veya eksik.",
                        Info = info
                    };
                }

                bool updateAvailable = IsRemoteVersionNewer(info.latestVersion, localVersion);

                bool forceUpdate = info.forceUpdate ||
                                   IsRemoteVersionNewer(info.minimumVersion, localVersion);

                return new LauncherVersionCheckResult
                {
                    Success = true,
                    IsUpdateAvailable = updateAvailable,
                    IsForceUpdate = forceUpdate,
                    Info = info,
                    Message = updateAvailable
                        ? "Yeni launcher sürümü mevcut."
                        : "Launcher güncel."
                };
            }
            catch (Exception ex)
            {
                return new LauncherVersionCheckResult
                {
                    Success = false,
                    Message = "Sürüm kontrolü yapılamadı: " + ex.Message
                };
            }
        }

        private static bool IsRemoteVersionNewer(string remoteVersionText, string localVersionText)
        {
            if (!Version.TryParse(NormalizeVersion(remoteVersionText), out Version? remoteVersion))
                return false;

            if (!Version.TryParse(NormalizeVersion(localVersionText), out Version? localVersion))
                return false;

            return remoteVersion > localVersion;
        }

        private static string NormalizeVersion(string version)
        {
            version = (version ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(version))
                return "0.0.0";

            return version;
        }
    }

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
