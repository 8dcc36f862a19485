using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace HorizonBootstrapper.Updating;

// Installs the release that the feed's version.json names into InstallRoot/launcher.
// Every refusal throws before the installed launcher folder is touched.
public sealed class ReleaseUpdater(UpdateOptions options, HttpClient httpClient)
{
    const string LauncherFolder = "launcher", LauncherExe = "syrerio.exe", IdentityFile = "_horizon-release.json", RuntimeFolder = "runtime";
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public UpdateOptions Options { get; } = options;
    string LauncherDirectory => Path.Combine(Path.GetFullPath(Options.InstallRoot), LauncherFolder);
    string BackupDirectory => LauncherDirectory + ".previous";

    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public async Task<UpdateResult> CheckAndUpdateAsync(string? installedVersion, Func<string, bool> isLauncherRunning, CancellationToken cancel, Action<string, int> progress)
    {
        progress("Sürüm bilgisi alınıyor", 5);
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(await ReadAsync(Options.FeedUri, 1 << 20, cancel), JsonOptions) ?? throw new InvalidDataException("Release manifest is empty.");
        if (Options.RequiredChannel is not null && manifest.channel != Options.RequiredChannel) throw new InvalidDataException("Release channel does not match: " + manifest.channel);
        if (!Version.TryParse(manifest.latestVersion, out var latest) || !Regex.IsMatch(manifest.sha256, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Release manifest has an invalid version or hash.");
        string launcherDir = LauncherDirectory, exe = Path.Combine(launcherDir, LauncherExe);
        installedVersion ??= ReadVersion(launcherDir);
        if (File.Exists(exe) && Version.TryParse(installedVersion, out var installed) && installed >= latest)
        {
            progress("Launcher güncel", 95);
            return new UpdateResult("current", exe, installedVersion!);
        }
        if (isLauncherRunning(launcherDir)) return new UpdateResult("busy", exe, installedVersion ?? string.Empty, Message: "Launcher açıkken güncellenemez.");

        progress("Güncelleme indiriliyor", 10);
        byte[] zip = await ReadAsync(new Uri(Options.FeedUri, manifest.downloadUrl), Options.MaximumDownloadBytes, cancel);
        if (Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant() != manifest.sha256) throw new InvalidDataException("Downloaded release hash does not match the manifest.");
        progress("Güncelleme doğrulanıyor", 60);
        string staging = Path.Combine(Path.GetFullPath(Options.InstallRoot), ".staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            Extract(zip, staging, cancel);
            CheckIdentity(staging, manifest);
            cancel.ThrowIfCancellationRequested();
            progress("Launcher kuruluyor", 85);
            string? backup = null;
            if (Directory.Exists(launcherDir))
            {
                if (Directory.Exists(BackupDirectory)) Directory.Delete(BackupDirectory, true);
                Directory.Move(launcherDir, backup = BackupDirectory);
            }
            try { Directory.Move(staging, launcherDir); }
            catch { if (backup is not null) Directory.Move(backup, launcherDir); throw; }
            if (backup is not null) KeepRuntime(backup, launcherDir);
            progress("Launcher güncellendi", 95);
            return new UpdateResult("updated", exe, manifest.latestVersion, backup);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    public UpdateResult RollBackAfterLaunchFailure(UpdateResult result)
    {
        if (result.BackupDirectory is null || !Directory.Exists(result.BackupDirectory)) throw new InvalidOperationException("No previous launcher to restore.");
        string launcherDir = LauncherDirectory, failed = launcherDir + ".failed-" + Guid.NewGuid().ToString("N");
        if (Directory.Exists(launcherDir)) Directory.Move(launcherDir, failed);
        Directory.Move(result.BackupDirectory, launcherDir);
        KeepRuntime(failed, launcherDir);
        try { if (Directory.Exists(failed)) Directory.Delete(failed, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return new UpdateResult("rolled-back", Path.Combine(launcherDir, LauncherExe), ReadVersion(launcherDir) ?? string.Empty);
    }

    // The bundled Java runtime is installed once into launcher\runtime and is not in a release zip,
    // so it moves along with every swap of the launcher folder unless the new folder brings its own.
    static void KeepRuntime(string fromLauncher, string toLauncher)
    {
        string from = Path.Combine(fromLauncher, RuntimeFolder), to = Path.Combine(toLauncher, RuntimeFolder);
        if (Directory.Exists(from) && !Directory.Exists(to)) Directory.Move(from, to);
    }

    async Task<byte[]> ReadAsync(Uri uri, long maximumBytes, CancellationToken cancel)
    {
        bool loopbackFixture = Options.AllowLoopbackHttpFixture && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
        if (uri.Scheme != Uri.UriSchemeHttps && !loopbackFixture) throw new InvalidDataException("Release downloads require HTTPS.");
        using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Release server answered " + (int)response.StatusCode + ".");
        if (response.Content.Headers.ContentLength > maximumBytes) throw new InvalidDataException("Release download is too large.");
        await using var input = await response.Content.ReadAsStreamAsync(cancel);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = await input.ReadAsync(buffer, cancel)) > 0;)
        {
            if (output.Length + read > maximumBytes) throw new InvalidDataException("Release download is too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    void Extract(byte[] zip, string staging, CancellationToken cancel)
    {
        string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        long total = 0;
        using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            cancel.ThrowIfCancellationRequested();
            string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Release entry escapes the staging folder: " + entry.FullName);
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            if ((total += entry.Length) > Options.MaximumExtractedBytes) throw new InvalidDataException("Release is too large when extracted.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, false);
        }
    }

    static void CheckIdentity(string staging, ReleaseManifest manifest)
    {
        string path = Path.Combine(staging, IdentityFile);
        if (!File.Exists(path)) throw new InvalidDataException("Release identity is missing.");
        var identity = JsonSerializer.Deserialize<PackageIdentity>(File.ReadAllText(path), JsonOptions) ?? throw new InvalidDataException("Release identity is empty.");
        if (identity.Channel != manifest.channel || identity.Version != manifest.latestVersion) throw new InvalidDataException("Release identity does not match the manifest.");
        if (identity.Files is null || !identity.Files.ContainsKey(LauncherExe)) throw new InvalidDataException("Release identity lists no launcher.");
        foreach (var (name, file) in identity.Files)
        {
            var info = new FileInfo(Path.GetFullPath(Path.Combine(staging, name)));
            if (!info.FullName.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !info.Exists || info.Length != file.Size || HashFile(info.FullName) != file.Sha256)
                throw new InvalidDataException("Release file does not match its identity: " + name);
        }
    }

    static string? ReadVersion(string launcherDir)
    {
        string path = Path.Combine(launcherDir, "version.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }
}
