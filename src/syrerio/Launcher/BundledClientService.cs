/*
 * Prepares the bundled game package on each launch, one caller per package path at a time. GetRoot
 * resolves "game-client" beside the launcher, takes a named mutex derived from that path, runs
 * Repair and returns the root. Repair loads the embedded JSON manifest, finds files whose size or
 * SHA-256 differ, restores them from the embedded zip, then moves extra .jar files aside. Links
 * and malformed data end the run with an IOException or InvalidDataException, which reaches
 * GetRoot's caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace syrerio;

// Verifies the bundled game package. Matching files stay unchanged, original
// bytes from the embedded recovery archive recreate missing or changed files,
// and unexpected jar files move to a package-scoped quarantine.
static class BundledClientService
{
    internal static string GetRoot(Action<string> status = null)
    {
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "game-client"));
        // Upper-casing makes differently cased spellings of one folder share a mutex; hashing to
        // hex keeps backslashes out of the name beyond the Local\ prefix.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())));
        using var repairLock = new System.Threading.Mutex(false, "Local\\Horizon.ClientPackage." + key);
        // A pathologically stalled scan must not lock out every launch forever.
        if (!WaitForRepairLock(repairLock)) throw new IOException("Oyun paketi başka bir launcher penceresinde hazırlanıyor. Biraz sonra tekrar dene.");
        try
        {
            status?.Invoke("Oyun paketi doğrulanıyor...");
            Repair(root, status);
            return root;
        }
        finally { repairLock.ReleaseMutex(); }
    }

    // A previous repair can outlive its caller if a filesystem or archive read
    // stalls. Acquiring an abandoned mutex proves its owner is gone, so treat it
    // as a completed lock transfer; only a join that is still busy times out.
    static bool WaitForRepairLock(System.Threading.Mutex repairLock)
    {
        // A 15 s timeout returns false, and GetRoot then throws instead of repairing.
        try { return repairLock.WaitOne(TimeSpan.FromSeconds(15)); }
        catch (System.Threading.AbandonedMutexException) { return true; }
    }

    static Stream OpenResource(string name)
        => Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
           ?? throw new InvalidDataException("Launcher kurulumunda oyun paketi verisi eksik.");

    sealed record PackageFile(string EntryName, string Path, long Size, string Sha256);

    static Dictionary<string, PackageFile> ReadPackageFiles(string root)
    {
        // Expects a root "files" array whose items carry "path", "size" and "sha256".
        using var stream = OpenResource("Horizon.ClientPack.Manifest");
        using JsonDocument document = JsonDocument.Parse(stream);
        var result = new Dictionary<string, PackageFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in document.RootElement.GetProperty("files").EnumerateArray())
        {
            string relative = item.GetProperty("path").GetString();
            string path = Path.GetFullPath(Path.Combine(root, relative));
            // The path must land strictly inside root and map back to exactly the same
            // forward-slash string: "mods/a.jar" passes, while "../a.jar", "./a.jar" and
            // "mods\\a.jar" all throw.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Path.GetRelativePath(root, path).Replace('\\', '/') != relative)
                throw new InvalidDataException("Oyun paketinde geçersiz dosya yolu var.");
            // Keys are full paths compared case-insensitively, so a duplicate entry makes Add
            // throw ArgumentException.
            result.Add(path, new PackageFile(relative, path, item.GetProperty("size").GetInt64(), item.GetProperty("sha256").GetString()));
        }
        return result;
    }

    static void Repair(string root, Action<string> status)
    {
        Dictionary<string, PackageFile> expected = ReadPackageFiles(root);
        // If root is missing, no scan runs and every manifest file counts as changed, so the whole
        // package is rebuilt from the archive.
        string[] extraJars = IsPackageDirectory(root)
            ? EnumeratePackageFiles(new DirectoryInfo(root)).Where(path => Path.GetExtension(path).Equals(".jar", StringComparison.OrdinalIgnoreCase) && !expected.ContainsKey(path)).ToArray()
            : Array.Empty<string>();
        PackageFile[] changed = expected.Values.Where(file => !Matches(file.Path, file)).ToArray();
        if (changed.Length == 0 && extraJars.Length == 0) return;

        status?.Invoke("Oyun paketi onarılıyor...");
        // The recovery archive is opened only when something needs restoring.
        if (changed.Length > 0)
        {
            using var resource = OpenResource("Horizon.ClientPack.Recovery");
            using var archive = new ZipArchive(resource, ZipArchiveMode.Read);
            foreach (PackageFile file in changed) Restore(archive, file);
        }
        if (extraJars.Length > 0) Quarantine(root, extraJars);
    }

    // ReparsePoint covers mount/symlink/junction-style aliases. Failing closed
    // keeps recovery confined to an ordinary copied package directory.
    static IEnumerable<string> EnumeratePackageFiles(DirectoryInfo directory)
    {
        // The enumerator is lazy, so a link found anywhere aborts the scan while Repair runs
        // ToArray, before any file is restored.
        RejectLink(directory);
        foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
        {
            RejectLink(entry);
            if (entry is DirectoryInfo child)
            {
                foreach (string file in EnumeratePackageFiles(child)) yield return file;
            }
            else yield return entry.FullName;
        }
    }

    static void RejectLink(FileSystemInfo entry)
    {
        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Oyun paketinde bağlı bir dosya ya da klasör var: " + entry.Name);
    }

    /// <summary>
    /// Returns false only for a missing path; a plain file or a linked folder throws.
    /// </summary>
    static bool IsPackageDirectory(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        // The mask must equal Directory exactly: a plain file leaves 0, and a junction leaves both
        // bits set, so both throw.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
            throw new IOException("Oyun paketi için normal bir klasör gerekiyor: " + Path.GetFileName(path));
        return true;
    }

    static bool Matches(string path, PackageFile expected)
    {
        var info = new FileInfo(path);
        // The size check rejects most changed files without hashing them.
        if (!info.Exists || info.Length != expected.Size) return false;
        using var input = info.OpenRead();
        return Convert.ToHexString(SHA256.HashData(input)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    static void Restore(ZipArchive archive, PackageFile file)
    {
        var entry = archive.GetEntry(file.EntryName);
        // entry.Length is the uncompressed size and must already equal the manifest size.
        if (entry == null || entry.Length != file.Size)
            throw new InvalidDataException("Orijinal oyun dosyası eksik: " + Path.GetFileName(file.Path));
        string folder = Path.GetDirectoryName(file.Path);
        Directory.CreateDirectory(folder);
        // A temporary file in the target's folder makes the final Move a same-volume rename.
        string temp = Path.Combine(folder, ".horizon-repair-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var input = entry.Open())
            {
                using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                input.CopyTo(output);
                output.Flush(flushToDisk: true);
            }
            // The extracted bytes are hashed again, so a bad archive entry never replaces the live
            // file.
            if (!Matches(temp, file)) throw new InvalidDataException("Orijinal oyun dosyası doğrulanamadı: " + Path.GetFileName(file.Path));
            File.Move(temp, file.Path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    static void Quarantine(string root, IEnumerable<string> extraJars)
    {
        // Sits beside game-client, outside the root, so quarantined jars are not found by the next
        // scan.
        string folder = Path.Combine(Path.GetDirectoryName(root), "game-client-quarantine");
        if (!IsPackageDirectory(folder)) Directory.CreateDirectory(folder);
        // Each run gets a fresh GUID subfolder, so File.Move without overwrite cannot hit an
        // earlier run's files.
        string session = Path.Combine(folder, Guid.NewGuid().ToString("N"));
        foreach (string path in extraJars)
        {
            // Keeps each jar's path relative to root inside the session folder.
            string target = Path.Combine(session, Path.GetRelativePath(root, path));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Move(path, target);
        }
    }
}
