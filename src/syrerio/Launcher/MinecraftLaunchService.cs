using System.Diagnostics;
using System.IO;
using syrerio.PrivateAccess;

namespace syrerio;

// Prepares the game directory, checks the bundled client, starts Minecraft with the bundled Java and
// the Horizon agent pointed at the proof bridge, and waits for the game window.
internal static class MinecraftLaunchService
{
    internal static async Task BaslatProofTestAsync(
        Action<string> status,
        ClientProofBridge bridge,
        string gameDir,
        Action? gameWindowShown = null)
    {
        var session = PrivateAccess.CurrentSessionService.GetSession() ??
            throw new InvalidOperationException("Önce Horizon hesabına giriş yapmalısın.");
        var player = PrivateAccess.CurrentSessionService.MinecraftKullaniciAdiAl();
        var start = await Task.Run(() =>
        {
            var clientRoot = BundledClientService.GetRoot(status);
            var settings = PerformanceSettingsService.Load();
            status("Oyun ayarları hazırlanıyor...");
            PerformanceSettingsService.ApplyMinecraftOptions(gameDir, settings);
            ServerListService.HorizonSunucusunuEkle(gameDir, LauncherServerTarget.Name, LauncherServerTarget.Address, replaceManagedEntries: true);
            HorizonServerPackService.Ensure(gameDir);
            status("Horizon istemcisi doğrulanıyor...");
            var clientJar = Path.Combine(AppContext.BaseDirectory, LauncherSettings.HorizonClientJarRelativePath);
            var agentJar = Path.Combine(AppContext.BaseDirectory, LauncherSettings.HorizonClientAgentRelativePath);
            MinecraftProofTestService.VerifyFile(clientJar, MinecraftProofTestService.ClientHash,
                "Horizon istemcisi doğrulanamadı. Launcher'ı yeniden kurmalısın.");
            MinecraftProofTestService.VerifyFile(agentJar, MinecraftProofTestService.AgentHash,
                "Horizon bağlantı modülü doğrulanamadı. Launcher'ı yeniden kurmalısın.");
            var java = Path.Combine(AppContext.BaseDirectory, LauncherSettings.ManagedJavaRelativePath);
            if (!File.Exists(java))
                throw new InvalidOperationException("Launcher ile gelen Java bulunamadı. Launcher'ı yeniden kurmalısın.");
            return BuildStartInfo(java, clientJar, agentJar, clientRoot, gameDir, player, bridge.Port, settings);
        });

        status("Minecraft başlatılıyor...");
        var lease = GameInstanceLease.Take(session.UserId, () =>
            Process.Start(start) ?? throw new InvalidOperationException("Minecraft başlatılamadı."));
        var game = lease.Game;
        void Ended()
        {
            bridge.GameExited();
            lease.Dispose();
        }
        game.EnableRaisingEvents = true;
        game.Exited += (_, _) => Ended();
        if (game.HasExited) Ended();
        await MinecraftWindowReadiness.WaitAsync(game);
        if (!PerformanceSettingsService.IsFullscreen(gameDir))
            await MinecraftWindowReadiness.MaximizeAsync(game);
        gameWindowShown?.Invoke();
    }

    internal static ProcessStartInfo BuildStartInfo(string java, string clientJar, string agentJar, string clientRoot,
        string gameDir, string player, int bridgePort, PerformanceSettings settings)
    {
        var info = new ProcessStartInfo(java) { WorkingDirectory = gameDir, UseShellExecute = false };
        var assets = Path.Combine(clientRoot, "assets");
        var assetIndex = Directory.Exists(Path.Combine(assets, "indexes"))
            ? Directory.EnumerateFiles(Path.Combine(assets, "indexes"), "*.json").Select(Path.GetFileNameWithoutExtension).Max(StringComparer.Ordinal)
            : null;
        var classPath = Directory.EnumerateFiles(clientRoot, "*.jar", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Prepend(clientJar);
        string[] arguments =
        [
            "-Xmx" + settings.MaxMemoryMb + "M",
            .. PerformanceSettingsService.BuildJvmArguments(settings),
            "-javaagent:" + agentJar + "=" + bridgePort,
            "-cp", string.Join(Path.PathSeparator, classPath),
            "net.minecraft.client.main.Main",
            "--username", player,
            "--version", LauncherSettings.MinecraftVersion,
            "--versionType", LauncherSettings.ClientVersionType,
            "--gameDir", gameDir,
            "--assetsDir", assets,
            .. assetIndex is null ? Array.Empty<string>() : ["--assetIndex", assetIndex],
            "--accessToken", "0"
        ];
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }
}
