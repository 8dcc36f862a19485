/*
 * Decides whether a newer launcher build exists. GetCurrentVersion prefers a version.txt next to
 * the executable and falls back to LauncherSettings.LauncherVersion. CheckAsync downloads the
 * remote JSON description and compares its latest and minimum versions with the local one. It
 * returns the outcome as a LauncherVersionCheckResult instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace syrerio
{
    /// <summary>
    /// When Success is false the check itself failed: both update flags stay false and Message
    /// holds the reason.
    /// </summary>
    public class LauncherVersionCheckResult
    {
        public bool Success { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public bool IsForceUpdate { get; set; }
        public string Message { get; set; } = string.Empty;
        public LauncherVersionInfo? Info { get; set; }
    }

    /// <summary>
    /// The property names match the JSON keys, and CheckAsync also deserializes case-insensitively.
    /// </summary>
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
        /// <summary>
        /// A single shared client with a 10-second timeout; a timeout surfaces as an exception that
        /// CheckAsync catches.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        public static string GetCurrentVersion()
        {
            // A read error, a missing file or a blank file all fall through to the built-in
            // version.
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

            return LauncherSettings.LauncherVersion;
        }

        public static async Task<LauncherVersionCheckResult> CheckAsync()
        {
            try
            {
                string localVersion = GetCurrentVersion();

                string response = await _httpClient.GetStringAsync(LauncherSettings.LauncherVersionUrl);

                var info = JsonSerializer.Deserialize<LauncherVersionInfo>(response,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // A missing latestVersion counts as failure, but whatever was parsed is still
                // returned in Info.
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

                // The update is forced when the server flag is set or the local version is below
                // minimumVersion; for example minimum 1.2.0 with local 1.1.5 forces it even
                // without the flag.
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
                // Network, timeout and JSON errors all become an unsuccessful result with the
                // exception text appended.
                return new LauncherVersionCheckResult
                {
                    Success = false,
                    Message = "Sürüm kontrolü yapılamadı: " + ex.Message
                };
            }
        }

        /// <summary>
        /// If either side fails Version.TryParse the result is false, so unparsable text never
        /// signals an update. The comparison is numeric per component: 1.10 is newer than 1.9, and
        /// 1.0.0 is newer than 1.0 because a missing build component counts as lower.
        /// </summary>
        private static bool IsRemoteVersionNewer(string remoteVersionText, string localVersionText)
        {
            if (!Version.TryParse(NormalizeVersion(remoteVersionText), out Version? remoteVersion))
                return false;

            if (!Version.TryParse(NormalizeVersion(localVersionText), out Version? localVersion))
                return false;

            return remoteVersion > localVersion;
        }

        /// <summary>
        /// Null or blank text becomes "0.0.0", so an empty minimumVersion does not force an update
        /// against a local version such as 1.0.0.
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            version = (version ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(version))
                return "0.0.0";

            return version;
        }
    }
}
