/*
 * Builds the updater's settings from an optional channel JSON file beside the executable, or from
 * a fixture file named after a command-line switch. With no switch and no file, it falls back to
 * the public feed and main channel, installing under the local application data folder. Otherwise
 * the file must name the private channel. Fixture mode keeps its paths inside a workspace folder
 * under the user's documents, while live mode requires an HTTPS feed. Every branch sets 1 GiB
 * download and 2 GiB extraction limits.
 */
namespace HorizonBootstrapper.Updating;

public sealed record BootstrapConfiguration(UpdateOptions Options, bool IsPrivate)
{
    public const string PublicFeed = "https://updates.example/launcher/version.json";
    public const string PrivateChannel = "horizon-private";
    public const string MainChannel = "horizon-main";

    public static BootstrapConfiguration Load(string executableDirectory, string[] args)
    {
        int fixtureIndex = Array.IndexOf(args, "--fixture-config");
        bool fixture = fixtureIndex >= 0;
        // A switch given as the last argument has no path after it.
        if (fixture && fixtureIndex + 1 >= args.Length) throw new InvalidDataException("Fixture config path is missing.");
        string configPath = fixture ? Path.GetFullPath(args[fixtureIndex + 1]) : Path.Combine(executableDirectory, "horizon-update-channel.json");
        // Only non-fixture mode falls back on a missing file; a missing fixture file makes
        // ReadAllText throw.
        if (!fixture && !File.Exists(configPath))
            return new BootstrapConfiguration(new UpdateOptions(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyreRio"), new Uri(PublicFeed), MainChannel, false, 1024L * 1024 * 1024, 2L * 1024 * 1024 * 1024), false);
        var channel = System.Text.Json.JsonSerializer.Deserialize<ChannelFile>(File.ReadAllText(configPath), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Invalid channel config.");
        if (channel.Channel != PrivateChannel) throw new InvalidDataException("Private release channel must be explicit.");
        // A blank InstallRoot means installing into the executable's own directory.
        string installRoot = string.IsNullOrWhiteSpace(channel.InstallRoot) ? Path.GetFullPath(executableDirectory) : Path.GetFullPath(channel.InstallRoot);
        var feedUri = new Uri(channel.FeedUrl, UriKind.Absolute);
        if (fixture)
        {
            string personal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Codex");
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Codex");
            string root = Path.GetFullPath(channel.FixtureRoot);
            // The fixture root must sit under either documents location, and both the install root
            // and the config file must sit under the fixture root; the feed scheme goes unchecked
            // here.
            if ((!Inside(root, personal) && !Inside(root, profile)) || !Inside(installRoot, root) || !Inside(configPath, root)) throw new InvalidDataException("HTTP fixture paths must stay in the Codex workspace fixture root.");
        }
        else if (feedUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Private live channels require HTTPS.");
        return new BootstrapConfiguration(new UpdateOptions(installRoot, feedUri, PrivateChannel, fixture, 1024L * 1024 * 1024, 2L * 1024 * 1024 * 1024), true);
    }
    /// <summary>
    /// Both paths are compared case-insensitively after trimming a trailing separator, and the
    /// appended separator stops sibling prefixes matching, so C:\fix2 is not inside C:\fix.
    /// </summary>
    static bool Inside(string path, string root) { var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); return p.Equals(r, StringComparison.OrdinalIgnoreCase) || p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Keys missing from the JSON stay "", so they fail the channel check or reach Uri and
    /// Path.GetFullPath as empty strings.
    /// </summary>
    sealed class ChannelFile { public string Channel { get; set; } = ""; public string FeedUrl { get; set; } = ""; public string InstallRoot { get; set; } = ""; public string FixtureRoot { get; set; } = ""; }
}
