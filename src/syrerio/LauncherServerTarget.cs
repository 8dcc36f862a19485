using System;
using System.IO;
using System.Text.Json;

namespace syrerio
{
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
}
