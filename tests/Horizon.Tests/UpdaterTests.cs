using System.IO.Compression;
using System.Text;
using System.Text.Json;
using HorizonBootstrapper.Updating;

namespace Horizon.Tests;

public sealed class UpdaterTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("horizon-updater-").FullName;
    readonly LoopbackServer server = new();
    readonly HttpClient http = new();

    public void Dispose() { server.Dispose(); http.Dispose(); Directory.Delete(root, true); }

    string Payload(string version)
    {
        string payload = Path.Combine(root, "payload-" + version);
        Directory.CreateDirectory(Path.Combine(payload, "game-client"));
        foreach (string name in new[] { "syrerio.exe", "syrerio.dll", "syrerio.deps.json", "syrerio.runtimeconfig.json" })
            File.WriteAllText(Path.Combine(payload, name), name + " " + version);
        File.WriteAllText(Path.Combine(payload, "game-client", "manifest.json"), "{\"files\":[]}");
        File.WriteAllText(Path.Combine(payload, "game-client", "ignored.log"), "not shipped");
        return payload;
    }

    // Packages a release and serves its version.json and zip from the loopback feed.
    PackageResult Publish(string version, string channel = BootstrapConfiguration.PrivateChannel)
    {
        var package = ReleasePackage.Build(Payload(version), Path.Combine(root, "out-" + version), version, channel);
        Serve(File.ReadAllBytes(package.ManifestPath), "/" + Path.GetFileName(package.ZipPath), File.ReadAllBytes(package.ZipPath));
        return package;
    }

    void Serve(byte[] manifest, string zipPath, byte[] zip)
    {
        server.Routes["/version.json"] = _ => (200, manifest);
        server.Routes[zipPath] = _ => (200, zip);
    }

    ReleaseUpdater Updater(string? channel = BootstrapConfiguration.PrivateChannel, bool loopback = true) =>
        new(new UpdateOptions(Path.Combine(root, "install"), new Uri(server.BaseUri, "version.json"), channel, loopback), http);

    static Task<UpdateResult> Update(ReleaseUpdater updater, bool running = false, List<int>? progress = null) =>
        updater.CheckAndUpdateAsync(null, _ => running, CancellationToken.None, (_, value) => progress?.Add(value));

    string Installed(string name = "syrerio.exe") => File.ReadAllText(Path.Combine(root, "install", "launcher", name));

    [Fact]
    public void Build_packages_the_payload_and_refuses_one_without_the_launcher()
    {
        var package = ReleasePackage.Build(Payload("1.2.0"), Path.Combine(root, "out"), "1.2.0", BootstrapConfiguration.MainChannel);
        Assert.EndsWith("SyreRio-1.2.0-main.zip", package.ZipPath);
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(package.ManifestPath))!;
        Assert.Equal(("1.2.0", "horizon-main", package.Sha256, "SyreRio-1.2.0-main.zip"), (manifest.latestVersion, manifest.channel, manifest.sha256, manifest.downloadUrl));
        Assert.Equal(ReleaseUpdater.HashFile(package.ZipPath), manifest.sha256);
        using (var zip = ZipFile.OpenRead(package.ZipPath))
        {
            var names = zip.Entries.Select(e => e.FullName).ToHashSet();
            Assert.Contains("game-client/manifest.json", names);
            Assert.Contains("_horizon-release.json", names);
            Assert.DoesNotContain("game-client/ignored.log", names);
            using var identity = new StreamReader(zip.GetEntry("_horizon-release.json")!.Open());
            var read = JsonSerializer.Deserialize<PackageIdentity>(identity.ReadToEnd())!;
            Assert.Equal(("horizon-main", "1.2.0"), (read.Channel, read.Version));
            Assert.Equal(names.Count - 1, read.Files.Count);
        }

        string incomplete = Payload("1.3.0");
        File.Delete(Path.Combine(incomplete, "syrerio.exe"));
        var error = Assert.Throws<InvalidDataException>(() => ReleasePackage.Build(incomplete, Path.Combine(root, "out2"), "1.3.0"));
        Assert.Contains("syrerio.exe", error.Message);
    }

    [Fact]
    public async Task Update_installs_then_updates_with_a_backup_answers_current_and_rolls_back()
    {
        Publish("1.0.0");
        var progress = new List<int>();
        var first = await Update(Updater(), progress: progress);
        Assert.Equal(("updated", "1.0.0", null), (first.Status, first.Version, first.BackupDirectory));
        Assert.Equal(Path.Combine(root, "install", "launcher", "syrerio.exe"), first.LauncherExecutable);
        Assert.Equal("syrerio.exe 1.0.0", Installed());
        Assert.Equal(("1.0.0", "{\"files\":[]}"), (Installed("version.txt"), Installed("game-client/manifest.json")));
        Assert.Equal(progress.OrderBy(v => v), progress);
        Directory.CreateDirectory(Path.Combine(root, "install", "launcher", "runtime", "java", "bin"));
        File.WriteAllText(Path.Combine(root, "install", "launcher", "runtime", "java", "bin", "java.exe"), "java");

        Publish("1.1.0");
        var second = await Update(Updater());
        Assert.Equal("updated", second.Status);
        Assert.Equal("syrerio.exe 1.1.0", Installed());
        Assert.Equal("syrerio.exe 1.0.0", File.ReadAllText(Path.Combine(second.BackupDirectory!, "syrerio.exe")));
        Assert.Equal("java", Installed("runtime/java/bin/java.exe"));
        Assert.False(Directory.Exists(Path.Combine(second.BackupDirectory!, "runtime")));

        server.Requests.Clear();
        var again = await Update(Updater());
        Assert.Equal(("current", "1.1.0"), (again.Status, again.Version));
        Assert.Equal(["/version.json"], server.Requests);

        var restored = Updater().RollBackAfterLaunchFailure(second);
        Assert.Equal(("1.0.0", first.LauncherExecutable), (restored.Version, restored.LauncherExecutable));
        Assert.Equal("syrerio.exe 1.0.0", Installed());
        Assert.False(Directory.Exists(second.BackupDirectory));
        Assert.Equal("java", Installed("runtime/java/bin/java.exe"));
    }

    [Fact]
    public async Task Update_refuses_a_bad_hash_another_channel_and_a_running_launcher_leaving_the_install_as_it_was()
    {
        Publish("1.0.0");
        await Update(Updater());

        var package = Publish("2.0.0");
        byte[] zip = File.ReadAllBytes(package.ZipPath);
        zip[^30] ^= 0xff;
        server.Routes["/" + Path.GetFileName(package.ZipPath)] = _ => (200, zip);
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater()));
        Assert.Equal("syrerio.exe 1.0.0", Installed());

        Publish("2.0.0", BootstrapConfiguration.MainChannel);
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater()));
        Assert.Equal("syrerio.exe 1.0.0", Installed());

        Publish("2.0.0");
        var busy = await Update(Updater(), running: true);
        Assert.Equal(("busy", "1.0.0"), (busy.Status, busy.Version));
        Assert.Equal("syrerio.exe 1.0.0", Installed());
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "install")));
    }

    [Fact]
    public async Task Update_refuses_plain_http_malformed_manifests_escaping_entries_and_a_mismatched_identity()
    {
        Publish("1.0.0");
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater(loopback: false)));
        Assert.False(Directory.Exists(Path.Combine(root, "install", "launcher")));

        server.Routes["/version.json"] = _ => (200, Encoding.UTF8.GetBytes("{\"latestVersion\":\"next\",\"sha256\":\"" + new string('a', 64) + "\",\"channel\":\"horizon-private\"}"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater()));

        byte[] Zip(params (string Name, string Text)[] entries)
        {
            using var memory = new MemoryStream();
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var (name, text) in entries)
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
            return memory.ToArray();
        }
        void ServeZip(byte[] zip) => Serve(JsonSerializer.SerializeToUtf8Bytes(new ReleaseManifest
        {
            latestVersion = "3.0.0", downloadUrl = "r.zip", channel = BootstrapConfiguration.PrivateChannel,
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(zip)).ToLowerInvariant()
        }), "/r.zip", zip);

        ServeZip(Zip(("../outside.txt", "x")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater()));
        Assert.False(File.Exists(Path.Combine(root, "install", "outside.txt")));

        var files = new Dictionary<string, ReleaseFile> { ["syrerio.exe"] = new(3, new string('0', 64)) };
        ServeZip(Zip(("syrerio.exe", "new"), ("_horizon-release.json", JsonSerializer.Serialize(new PackageIdentity(BootstrapConfiguration.PrivateChannel, "3.0.0", files)))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater()));
        ServeZip(Zip(("syrerio.exe", "new"), ("_horizon-release.json", JsonSerializer.Serialize(new PackageIdentity(BootstrapConfiguration.MainChannel, "3.0.0", files)))));
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(Updater()));
        string install = Path.Combine(root, "install");
        Assert.False(Directory.Exists(install) && Directory.EnumerateFileSystemEntries(install).Any());
    }

    [Fact]
    public void Load_reads_the_public_feed_or_an_explicit_private_channel()
    {
        var config = BootstrapConfiguration.Load(root, []);
        Assert.Equal((new Uri(BootstrapConfiguration.PublicFeed), BootstrapConfiguration.MainChannel, false, false),
            (config.Options.FeedUri, config.Options.RequiredChannel, config.IsPrivate, config.Options.AllowLoopbackHttpFixture));

        string channelFile = Path.Combine(root, "horizon-update-channel.json");
        File.WriteAllText(channelFile, "{\"channel\":\"horizon-private\",\"feedUrl\":\"https://feed.example/version.json\"}");
        config = BootstrapConfiguration.Load(root, []);
        Assert.Equal((true, Path.GetFullPath(root), BootstrapConfiguration.PrivateChannel), (config.IsPrivate, config.Options.InstallRoot, config.Options.RequiredChannel));
    }

    [Fact]
    public void Load_refuses_plain_http_an_implicit_channel_and_fixtures_outside_their_workspace()
    {
        string channelFile = Path.Combine(root, "horizon-update-channel.json");
        File.WriteAllText(channelFile, "{\"channel\":\"horizon-private\",\"feedUrl\":\"http://127.0.0.1/version.json\"}");
        Assert.Throws<InvalidDataException>(() => BootstrapConfiguration.Load(root, []));
        File.WriteAllText(channelFile, "{\"channel\":\"horizon-main\",\"feedUrl\":\"https://feed.example/version.json\"}");
        Assert.Throws<InvalidDataException>(() => BootstrapConfiguration.Load(root, []));

        File.WriteAllText(channelFile, "{\"channel\":\"horizon-private\",\"feedUrl\":\"http://127.0.0.1/version.json\",\"fixtureRoot\":\"" + root.Replace("\\", "\\\\") + "\"}");
        Assert.Throws<InvalidDataException>(() => BootstrapConfiguration.Load(root, ["--fixture-config", channelFile]));
        Assert.Throws<InvalidDataException>(() => BootstrapConfiguration.Load(root, ["--fixture-config"]));
    }
}
