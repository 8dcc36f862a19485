namespace HorizonBootstrapper.Updating;

public sealed record UpdateOptions(string InstallRoot, Uri FeedUri, string? RequiredChannel = null, bool AllowLoopbackHttpFixture = false, long MaximumDownloadBytes = 1L << 30, long MaximumExtractedBytes = 2L << 30);
public sealed record UpdateResult(string Status, string LauncherExecutable, string Version, string? BackupDirectory = null, string? Message = null);
public sealed record ReleaseFile(long Size, string Sha256);
