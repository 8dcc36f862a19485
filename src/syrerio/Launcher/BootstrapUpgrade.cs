/*
 * Replaces the SyreRio.exe under the local application data SyreRio folder with an embedded
 * resource, but only while that file's SHA-256 equals one fixed hash. IsLegacyPlayerInstall is a
 * cheap gate: the launcher must be running from that folder's "launcher" subfolder, the resource
 * must exist and the target must match. InstallAsync runs ReplaceLegacyAsync on the thread pool.
 * That method stages the resource as a temporary file beside the target, swaps it in with
 * File.Replace while retrying on lock errors, and deletes any leftover staged file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace syrerio;

static class BootstrapUpgrade
{
    /// <summary>
    /// Compared with ordinal == against Convert.ToHexString output, which is uppercase, so this
    /// constant must stay uppercase.
    /// </summary>
    const string LegacyHash = "F5BC12CEAF2B8DE8BB2EBEB88E4D9DF84158D78E1520ECC3E5A8CA96C91AA155";
    const string Resource = "Horizon.Bootstrap.Release";
    static readonly string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyreRio");

    internal static bool IsLegacyPlayerInstall()
    {
        // BaseDirectory normally ends with a separator and Path.Combine yields none, so trimming
        // is what lets an exact, case-insensitive match succeed.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), Path.Combine(InstallRoot, "launcher"), StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            using var embedded = typeof(BootstrapUpgrade).Assembly.GetManifestResourceStream(Resource);
            return embedded != null && MatchesLegacy(Path.Combine(InstallRoot, "SyreRio.exe"));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    static bool MatchesLegacy(string path)
    {
        // A missing file or a reparse point counts as no match, so the hash is never read through
        // a link.
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        using var target = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(target)) == LegacyHash;
    }

    internal static Task InstallAsync() => Task.Run(() => ReplaceLegacyAsync(InstallRoot));

    internal static async Task ReplaceLegacyAsync(string root)
    {
        const int maximumAttempts = 30;
        string target = Path.Combine(root, "SyreRio.exe");
        // Staged in the target's own folder because File.Replace needs both files on one volume;
        // the GUID name and CreateNew keep concurrent runs from sharing a file.
        string staged = Path.Combine(root, "bootstrap-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            if (!MatchesLegacy(target)) return;
            using var embedded = typeof(BootstrapUpgrade).Assembly.GetManifestResourceStream(Resource);
            if (embedded == null) return;
            using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                embedded.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            // Gives 30 tries with 29 waits of 150 ms, about 4.35 s in all; the hash is rechecked
            // each time, so a target that changed in the meantime is left alone.
            for (int attempt = 0; attempt < maximumAttempts; attempt++)
            {
                if (!MatchesLegacy(target)) return;
                try
                {
                    // A null backup name means the old executable is not kept.
                    File.Replace(staged, target, null);
                    return;
                }
                catch (IOException) when (attempt < maximumAttempts - 1) { await Task.Delay(150); }
                catch (UnauthorizedAccessException) when (attempt < maximumAttempts - 1) { await Task.Delay(150); }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally { try { File.Delete(staged); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
