using System.Text;

namespace HorizonBootstrapper.Updating;

public sealed record PackageResult(string ZipPath, string ManifestPath, string Sha256, int FileCount);

public static class ReleasePackage
{
    static readonly string[] RootFiles = ["syrerio.exe", "syrerio.dll", "syrerio.deps.json", "syrerio.runtimeconfig.json", "arkaplan.mp4", "logo.png", "horizon-game-access.json"];
    static readonly HashSet<string> ExcludedDirectories = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", "logs", "private-runtime", "oyun-testleri", "preferences", "saves", "screenshots", "quarantine", ".git", ".vs" };
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public static PackageResult Build(string payloadRoot, string outputDirectory, string version, string channel = BootstrapConfiguration.PrivateChannel)
    {
        if (!Version.TryParse(version, out _)) throw new ArgumentException("A numeric release version is required.");
        if (channel is not (BootstrapConfiguration.PrivateChannel or BootstrapConfiguration.MainChannel)) throw new ArgumentException("Select the explicit horizon-private or horizon-main release channel.");
        string root = Path.GetFullPath(payloadRoot), output = Path.GetFullPath(outputDirectory);
        foreach (string name in RootFiles.Take(4)) if (!File.Exists(Path.Combine(root, name))) throw new InvalidDataException("Missing launcher payload file: " + name);
        var entries = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string name in RootFiles) if (File.Exists(Path.Combine(root, name))) entries[name] = File.ReadAllBytes(Path.Combine(root, name));
        foreach (string packDir in new[] { "client", "game-client" }) { string packRoot = Path.Combine(root, packDir); if (!Directory.Exists(packRoot)) continue;
            foreach (string file in EnumerateSafe(packRoot)) { string rel = Path.GetRelativePath(root, file).Replace('\\', '/'); bool modBytes = Path.GetExtension(file).ToLowerInvariant() is ".jar" or ".jpg" or ".png" or ".mp4" or ".ogg" or ".wav" or ".jpeg" or ".webp"; if (modBytes || rel.Equals("game-client/manifest.json", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(file).Equals("README.txt", StringComparison.OrdinalIgnoreCase)) entries[rel] = File.ReadAllBytes(file); } }
        entries["version.txt"] = Encoding.UTF8.GetBytes(version);
        var manifestEntries = entries.ToDictionary(kv => kv.Key, kv => new ReleaseFile(kv.Value.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(kv.Value)).ToLowerInvariant()), StringComparer.Ordinal);
        entries["_horizon-release.json"] = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new PackageIdentity(channel, version, manifestEntries), JsonOptions);
        Directory.CreateDirectory(output);
        string suffix = channel == BootstrapConfiguration.MainChannel ? "main" : "private";
        string zipPath = Path.Combine(output, "SyreRio-" + version + "-" + suffix + ".zip"), temp = Path.Combine(output, ".release-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var zip = System.IO.Compression.ZipFile.Open(temp, System.IO.Compression.ZipArchiveMode.Create))
            foreach (var entry in entries) { var zipEntry = zip.CreateEntry(entry.Key, System.IO.Compression.CompressionLevel.Optimal); zipEntry.LastWriteTime = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero); using var stream = zipEntry.Open(); stream.Write(entry.Value); }
        File.Move(temp, zipPath, true);
        string sha = ReleaseUpdater.HashFile(zipPath), manifestPath = Path.Combine(output, "version.json");
        File.WriteAllText(manifestPath, System.Text.Json.JsonSerializer.Serialize(new ReleaseManifest { latestVersion = version, minimumVersion = "0.0.0", downloadUrl = Path.GetFileName(zipPath), sha256 = sha, channel = channel }, JsonOptions));
        return new PackageResult(zipPath, manifestPath, sha, entries.Count);
    }
    static IEnumerable<string> EnumerateSafe(string directory) { foreach (string file in Directory.EnumerateFiles(directory)) if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file; foreach (string sub in Directory.EnumerateDirectories(directory)) if (!ExcludedDirectories.Contains(Path.GetFileName(sub)) && (File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) foreach (string file in EnumerateSafe(sub)) yield return file; }
}
