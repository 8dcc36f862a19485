using System.IO.Compression;
using System.Text;
using syrerio;
using syrerio.PrivateAccess;

namespace Horizon.Tests;

public sealed class LauncherRulesTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("horizon-rules-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    static int Count(byte[] data, string text)
    {
        string raw = Encoding.Latin1.GetString(data), needle = Encoding.Latin1.GetString(Encoding.UTF8.GetBytes(text));
        return (raw.Length - raw.Replace(needle, "").Length) / needle.Length;
    }

    [Fact]
    public void Server_list_adds_the_server_once_and_keeps_gzip()
    {
        string plain = Path.Combine(root, "plain"), zipped = Path.Combine(root, "zipped");
        ServerListService.HorizonSunucusunuEkle(plain, "Horizon Network", "mc.game-server.example:25565");
        ServerListService.HorizonSunucusunuEkle(plain, "Horizon Network", "mc.game-server.example:25565");
        byte[] written = File.ReadAllBytes(Path.Combine(plain, "servers.dat"));
        Assert.Equal(10, written[0]);
        Assert.Equal(1, Count(written, "mc.game-server.example:25565"));

        Directory.CreateDirectory(zipped);
        using (var gzip = new GZipStream(File.Create(Path.Combine(zipped, "servers.dat")), CompressionLevel.Optimal))
            gzip.Write(written);
        ServerListService.HorizonSunucusunuEkle(zipped, "ZenleZa (Test)", "127.0.0.1:25570", replaceManagedEntries: true);
        byte[] raw = File.ReadAllBytes(Path.Combine(zipped, "servers.dat"));
        Assert.Equal((0x1f, 0x8b), (raw[0], raw[1]));
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress)) gzip.CopyTo(output);
        Assert.Equal((1, 0, 0), (Count(output.ToArray(), "127.0.0.1:25570"), Count(output.ToArray(), "Horizon Network"), Count(output.ToArray(), "mc.game-server")));
    }

    [Fact]
    public void Performance_settings_are_sanitized_and_options_follow_only_a_new_revision()
    {
        var settings = PerformanceSettingsService.Sanitize(new PerformanceSettings { MaxMemoryMb = 5000, RenderDistance = 99, SimulationDistance = 1, MaxFps = 75, UseOptimizedJvmArgs = false });
        Assert.Equal((4096, 50, 4, 120), (settings.MaxMemoryMb, settings.RenderDistance, settings.SimulationDistance, settings.MaxFps));
        Assert.Empty(PerformanceSettingsService.BuildJvmArguments(settings));

        string options = Path.Combine(root, "options.txt");
        File.WriteAllLines(options, ["renderDistance:12", "fullscreen:true"]);
        PerformanceSettingsService.ApplyMinecraftOptions(root, new PerformanceSettings { RenderDistance = 20, OptionsRevision = "r1" });
        Assert.Equal(["renderDistance:12", "fullscreen:true"], File.ReadAllLines(options));
        PerformanceSettingsService.ApplyMinecraftOptions(root, new PerformanceSettings { RenderDistance = 20, OptionsRevision = "r2" });
        Assert.Equal(["renderDistance:20", "fullscreen:true", "simulationDistance:6", "maxFps:120", "enableVsync:false"], File.ReadAllLines(options));
        File.WriteAllLines(options, ["renderDistance:8"]);
        PerformanceSettingsService.ApplyMinecraftOptions(root, new PerformanceSettings { RenderDistance = 20, OptionsRevision = "r2" });
        Assert.Equal(["renderDistance:8"], File.ReadAllLines(options));
        Assert.False(PerformanceSettingsService.IsFullscreen(root));
    }

    [Fact]
    public void Player_directory_takes_over_settings_only_from_the_same_player()
    {
        string attempts = Path.Combine(root, "oyun-testleri"), profiles = Path.Combine(root, "profiles");
        foreach (var (name, user) in new[] { ("old", "TestPlayer01"), ("new", "Other") })
        {
            Directory.CreateDirectory(Path.Combine(attempts, name, "logs"));
            Directory.CreateDirectory(Path.Combine(attempts, name, "config"));
            File.WriteAllText(Path.Combine(attempts, name, "options.txt"), "from " + name);
            File.WriteAllText(Path.Combine(attempts, name, "config", "mod.json"), name);
            File.WriteAllText(Path.Combine(attempts, name, "logs", "latest.log"), "[main] Setting user: " + user + "\n");
        }
        File.SetLastWriteTimeUtc(Path.Combine(attempts, "old", "options.txt"), DateTime.UtcNow.AddDays(-1));

        string player = PlayerGameDirectory.PrepareAt(profiles, attempts, 36, "TestPlayer01");
        Assert.Equal(Path.Combine(profiles, "account-36"), player);
        Assert.Equal(("from old", "old"), (File.ReadAllText(Path.Combine(player, "options.txt")), File.ReadAllText(Path.Combine(player, "config", "mod.json"))));
        Assert.False(File.Exists(Path.Combine(PlayerGameDirectory.PrepareAt(profiles, attempts, 37, "Nobody"), "options.txt")));
        Assert.Throws<InvalidOperationException>(() => PlayerGameDirectory.PrepareAt(profiles, attempts, 38, "bad name"));
    }

    [Fact]
    public async Task Window_wait_returns_on_a_visible_window_and_fails_on_exit_or_timeout()
    {
        int polls = 0;
        await MinecraftWindowReadiness.WaitAsync(() => false, () => ++polls == 3, TimeSpan.FromMinutes(1), _ => Task.CompletedTask);
        Assert.Equal(3, polls);
        var exited = await Assert.ThrowsAsync<InvalidOperationException>(() => MinecraftWindowReadiness.WaitAsync(() => true, () => true, TimeSpan.FromMinutes(1)));
        Assert.StartsWith("Minecraft penceresi açılmadan", exited.Message);
        var late = await Assert.ThrowsAsync<InvalidOperationException>(() => MinecraftWindowReadiness.WaitAsync(() => false, () => false, TimeSpan.FromMilliseconds(30)));
        Assert.StartsWith("Minecraft penceresi henüz açılmadı", late.Message);
        Assert.True(MinecraftWindowReadiness.IsGameWindowCandidate(4, 4, true, 800, 600, "GLFW30"));
        Assert.False(MinecraftWindowReadiness.IsGameWindowCandidate(4, 5, true, 800, 600, "GLFW30"));
    }

    [Fact]
    public void Server_target_follows_the_access_file_then_the_release_channel()
    {
        Assert.False(LauncherServerTarget.IsPrivateTest(root));
        File.WriteAllText(Path.Combine(root, "_horizon-release.json"), "{\"Channel\":\"horizon-private\"}");
        Assert.True(LauncherServerTarget.IsPrivateTest(root));
        File.WriteAllText(Path.Combine(root, "horizon-game-access.json"), "{\"mode\":\"public\"}");
        Assert.False(LauncherServerTarget.IsPrivateTest(root));
        File.WriteAllText(Path.Combine(root, "horizon-game-access.json"), "{\"mode\":\"other\"}");
        Assert.Throws<InvalidDataException>(() => LauncherServerTarget.IsPrivateTest(root));
    }

    [Fact]
    public void Game_start_carries_memory_agent_port_class_path_and_player()
    {
        string client = Path.Combine(root, "game-client");
        Directory.CreateDirectory(Path.Combine(client, "assets", "indexes"));
        File.WriteAllText(Path.Combine(client, "assets", "indexes", "29.json"), "{}");
        File.WriteAllText(Path.Combine(client, "lwjgl.jar"), "");
        var info = syrerio.MinecraftLaunchService.BuildStartInfo("java", "client.jar", "agent.jar", client, "game", "TestPlayer01", 4711, new PerformanceSettings { MaxMemoryMb = 6144 });
        var args = info.ArgumentList.ToList();
        Assert.Equal(["-Xmx6144M", "-XX:+UseG1GC"], args.Take(2));
        Assert.Contains("-javaagent:agent.jar=4711", args);
        Assert.Equal("client.jar" + Path.PathSeparator + Path.Combine(client, "lwjgl.jar"), args[args.IndexOf("-cp") + 1]);
        foreach (var (name, value) in new[] { ("--username", "TestPlayer01"), ("--version", "1.21.11"), ("--gameDir", "game"), ("--assetIndex", "29") })
            Assert.Equal(value, args[args.IndexOf(name) + 1]);
    }
}
