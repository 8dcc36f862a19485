/*
 * Creates and returns a per-account game directory under the user's roaming application data. The
 * first time a profile is prepared, and only if it has neither the ready marker nor options.txt,
 * it searches older test-run folders, newest options.txt first. It looks for one whose latest.log
 * shows this exact player name being set, and copies that run's option files and its config,
 * resource pack and shader pack folders. Reparse points are skipped throughout. The marker is
 * written on every call, so later calls skip the import.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace syrerio.PrivateAccess;

internal static class PlayerGameDirectory
{
    internal static string Prepare(long accountId, string canonicalName)
    {
        var profiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".horizon",
            "profiles");
        return PrepareAt(
            profiles,
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "oyun-testleri")),
            accountId,
            canonicalName);
    }

    internal static string PrepareAt(
        string profiles,
        string previousAttempts,
        long accountId,
        string canonicalName)
    {
        // Applies the same 1–16 character game-name rule used elsewhere, and rejects an account id
        // of zero or below.
        if (accountId <= 0 || !Regex.IsMatch(canonicalName, "\\A[A-Za-z0-9_]{1,16}\\z"))
            throw new InvalidOperationException("Oyuncu profili doğrulanamadı.");
        // The folder is keyed by numeric id, not by name; account 42 becomes "account-42".
        var account = "account-" +
            accountId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var root = Path.Combine(profiles, account);
        Directory.CreateDirectory(root);
        var marker = Path.Combine(root, ".horizon-profile-ready");
        if (!File.Exists(marker) &&
            !File.Exists(Path.Combine(root, "options.txt")) &&
            Directory.Exists(previousAttempts))
        {
            // An older loopback test may already contain this account's visual settings.
            // Copy only settings, never credentials or game logs, and only after the same
            // account name is present in its own previous game distribution.
            var sources = Directory.GetDirectories(previousAttempts)
                .Where(directory =>
                    !IsLink(directory) &&
                    File.Exists(Path.Combine(directory, "options.txt")))
                .OrderByDescending(directory => File.GetLastWriteTimeUtc(
                    Path.Combine(directory, "options.txt")));
            // Only the first, newest matching run is copied, because of the break below.
            foreach (var source in sources)
            {
                var latestLog = Path.Combine(source, "logs", "latest.log");
                // The pattern requires "Setting user: " followed by the name at the end of the
                // line, with optional trailing whitespace. For Steve, "Setting user: Steve"
                // matches, while "Setting user: Steve2" does not.
                if (File.Exists(latestLog) && !IsLink(latestLog) &&
                    File.ReadLines(latestLog).Any(line => Regex.IsMatch(
                        line,
                        "Setting user: " + Regex.Escape(canonicalName) + "\\s*$",
                        RegexOptions.CultureInvariant)))
                {
                    foreach (var file in new[] { "options.txt", "optionsof.txt",
                        "optionsshaders.txt", "servers.dat" })
                    {
                        var path = Path.Combine(source, file);
                        if (File.Exists(path) && !IsLink(path))
                            File.Copy(path, Path.Combine(root, file), overwrite: false);
                    }
                    foreach (var directory in new[] { "config", "resourcepacks", "shaderpacks" })
                        CopyPreferences(Path.Combine(source, directory),
                            Path.Combine(root, directory));
                    break;
                }
            }
        }
        // Written even when nothing was copied, so the import is attempted at most once per
        // profile.
        File.WriteAllText(marker, "1\n");
        return root;
    }

    private static bool IsLink(string path)
    {
        // ReparsePoint covers both symbolic links and junctions.
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Recursive copy that skips linked files and directories at every level, and never overwrites
    /// existing files.
    /// </summary>
    private static void CopyPreferences(string source, string target)
    {
        if (!Directory.Exists(source) || IsLink(source)) return;
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            if (!IsLink(file))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
        foreach (var child in Directory.GetDirectories(source))
            CopyPreferences(child, Path.Combine(target, Path.GetFileName(child)));
    }
}
