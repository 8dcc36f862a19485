/*
 * Installs an embedded resource pack into a Minecraft game directory and turns it on in
 * options.txt. Ensure reads the manifest resource into memory and passes it, with the pinned hash,
 * to EnsureAt. EnsureAt checks the hash and the zip layout before touching disk and refuses
 * reparse-point paths. It then writes the zip under resourcepacks through a temp file and a move,
 * and rewrites the resourcePacks line only when that line differs. Existing files it replaces are
 * first copied to backup names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace syrerio;

internal static class HorizonServerPackService
{
    /// <summary>
    /// The same name is used for the file under resourcepacks and for the "file/..." entry in
    /// options.txt, so the two stay in step.
    /// </summary>
    internal const string FileName = "Horizon-Skyblock.zip";
    internal const string Resource = "Horizon.ServerPack";
    internal const string Sha256 = "172f469b9ca2f844a8f31986f1ce04cae052dfbb0aaf5b25775c3e08c0c776a7";

    internal static void Ensure(string gameDirectory)
    {
        // A missing resource comes back as null and is turned into InvalidDataException, so
        // callers see one exception type for a bad pack.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource)
            ?? throw new InvalidDataException("Horizon görsel paketi eksik.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        EnsureAt(gameDirectory, memory.ToArray(), Sha256);
    }

    /// <summary>
    /// Lowercase hex, so a plain string comparison with the lowercase constant works.
    /// </summary>
    private static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Throws if an existing file or directory at path is a reparse point, such as a symbolic link
    /// or junction; a path that does not exist passes.
    /// </summary>
    private static void RejectLink(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Görsel paket yolu bağlantı olamaz.");
    }

    internal static void EnsureAt(string gameDirectory, byte[] pack, string expectedHash)
    {
        // Checked before anything is parsed or written, so a mismatching pack leaves the game
        // directory untouched.
        if (Hash(pack) != expectedHash)
            throw new InvalidDataException("Horizon görsel paketi doğrulanamadı.");
        using (var source = new ZipArchive(new MemoryStream(pack), ZipArchiveMode.Read))
        {
            if (source.GetEntry("pack.mcmeta") is null)
                throw new InvalidDataException("Kaynak paket tanımı eksik.");
            // Backslashes are normalised before splitting, so "a\..\b" splits to a, .., b and is
            // rejected, as is any rooted entry name.
            foreach (var item in source.Entries)
                if (item.FullName.StartsWith('/') || item.FullName.Replace('\\', '/').Split('/').Contains(".."))
                    throw new InvalidDataException("Kaynak paket yolu geçersiz.");
        }
        var root = Path.GetFullPath(gameDirectory);
        var directory = Path.Combine(root, "resourcepacks");
        var target = Path.Combine(directory, FileName);
        var options = Path.Combine(root, "options.txt");
        // All four paths are checked before CreateDirectory or any read, so no write follows a
        // linked location.
        RejectLink(root); RejectLink(directory); RejectLink(target); RejectLink(options);
        Directory.CreateDirectory(directory);
        // A size cap of 2,000,000 bytes is enforced before the whole file is read into memory.
        if (File.Exists(options) && new FileInfo(options).Length > 2_000_000)
            throw new InvalidDataException("Minecraft ayar dosyası çok büyük.");
        var lines = File.Exists(options) ? File.ReadAllLines(options).ToList() : [];
        // Only the last resourcePacks line counts; its text after the colon is parsed as a JSON
        // string array, and with no such line the list starts as ["vanilla"].
        var current = lines.LastOrDefault(s => s.StartsWith("resourcePacks:", StringComparison.Ordinal));
        var packs = current is null
            ? ["vanilla"]
            : JsonSerializer.Deserialize<List<string>>(current["resourcePacks:".Length..])
                ?? throw new InvalidDataException("Kaynak paket tercihleri okunamadı.");
        const string packEntry = "file/" + FileName;
        if (!packs.Contains(packEntry)) packs.Add(packEntry);
        var wanted = "resourcePacks:" + JsonSerializer.Serialize(packs);
        // A rewrite is needed if there is not exactly one resourcePacks line or if the last one
        // differs from wanted; two identical lines still collapse to one.
        var optionsNeedChange = lines.Count(s => s.StartsWith("resourcePacks:", StringComparison.Ordinal)) != 1 || current != wanted;
        // A target that already matches the hash is left alone, so repeated calls do no writing.
        if (!File.Exists(target) || Hash(File.ReadAllBytes(target)) != expectedHash)
        {
            if (File.Exists(target))
            {
                // The name includes the old content's hash, so each distinct earlier file gets its
                // own backup and an existing backup is never overwritten.
                var backup = target + ".before-" + Hash(File.ReadAllBytes(target));
                if (!File.Exists(backup)) File.Copy(target, backup);
            }
            var temp = Path.Combine(directory, ".horizon-pack-" + Guid.NewGuid().ToString("N") + ".tmp");
            // The temp file sits in the same directory and is moved over the target; finally
            // removes it if the move did not happen.
            try { File.WriteAllBytes(temp, pack); File.Move(temp, target, overwrite: true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        if (!optionsNeedChange) return;
        var backupPath = options + ".before-horizon-pack";
        // The backup is taken only once, so it keeps the earliest options.txt.
        if (File.Exists(options) && !File.Exists(backupPath)) File.Copy(options, backupPath);
        lines.RemoveAll(s => s.StartsWith("resourcePacks:", StringComparison.Ordinal));
        // The new line goes at the end after every older resourcePacks line has been removed.
        lines.Add(wanted);
        var optionsTemp = options + ".horizon-pack-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllLines(optionsTemp, lines); File.Move(optionsTemp, options, overwrite: true); }
        finally { if (File.Exists(optionsTemp)) File.Delete(optionsTemp); }
    }
}
