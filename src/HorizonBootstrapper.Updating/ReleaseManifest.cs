/*
 * Records carry update settings, the update outcome and per-file size and hash for a package,
 * while ReleaseManifest mirrors the feed's JSON using lowercase property names.
 */
namespace HorizonBootstrapper.Updating;

/// <summary>
/// The defaults 1L &lt;&lt; 30 and 2L &lt;&lt; 30 are 1 GiB and 2 GiB, the same limits that Load
/// passes explicitly.
/// </summary>
public sealed record UpdateOptions(string InstallRoot, Uri FeedUri, string? RequiredChannel = null, bool AllowLoopbackHttpFixture = false, long MaximumDownloadBytes = 1L << 30, long MaximumExtractedBytes = 2L << 30);
public sealed record UpdateResult(string Status, string LauncherExecutable, string Version, string? BackupDirectory = null, string? Message = null);
public sealed record ReleaseFile(long Size, string Sha256);
public sealed record PackageIdentity(string Channel, string Version, IReadOnlyDictionary<string, ReleaseFile> Files);

// The release feed's version.json.
public sealed class ReleaseManifest
{
    public string latestVersion { get; set; } = string.Empty;
    public string minimumVersion { get; set; } = string.Empty;
    public string downloadUrl { get; set; } = string.Empty;
    public string sha256 { get; set; } = string.Empty;
    public string channel { get; set; } = string.Empty;
}
