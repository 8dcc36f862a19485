using syrerio;

namespace Horizon.Tests;

public sealed class LauncherResourceTests
{
    [Fact]
    public void Bundled_package_is_left_intact_restored_when_changed_and_rid_of_unexpected_jars()
    {
        string root = BundledClientService.GetRoot(), readme = Path.Combine(root, "README.txt");
        string quarantine = Path.Combine(AppContext.BaseDirectory, "game-client-quarantine");
        string original = File.ReadAllText(readme);
        DateTime written = File.GetLastWriteTimeUtc(readme);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "game-client"), root);

        var messages = new List<string>();
        BundledClientService.GetRoot(messages.Add);
        Assert.Equal(["Oyun paketi doğrulanıyor..."], messages);
        Assert.Equal(written, File.GetLastWriteTimeUtc(readme));

        File.WriteAllText(readme, "changed");
        Directory.CreateDirectory(Path.Combine(root, "mods"));
        File.WriteAllText(Path.Combine(root, "mods", "extra.jar"), "jar");
        BundledClientService.GetRoot(messages.Add);
        Assert.Equal(original, File.ReadAllText(readme));
        Assert.False(File.Exists(Path.Combine(root, "mods", "extra.jar")));
        Assert.Contains("Oyun paketi onarılıyor...", messages);
        var moved = Directory.GetFiles(quarantine, "extra.jar", SearchOption.AllDirectories);
        Assert.Equal(Path.Combine("mods", "extra.jar"), Path.GetRelativePath(Path.GetDirectoryName(Path.GetDirectoryName(Assert.Single(moved))!)!, moved[0]));
        Directory.Delete(quarantine, true);
    }

    [Fact]
    public void Server_pack_is_installed_and_added_to_the_resource_packs_once()
    {
        string game = Directory.CreateTempSubdirectory("horizon-pack-").FullName;
        File.WriteAllLines(Path.Combine(game, "options.txt"), ["lang:tr_tr", "resourcePacks:[\"vanilla\",\"file/Other.zip\"]"]);
        HorizonServerPackService.Ensure(game);
        HorizonServerPackService.Ensure(game);
        string pack = Path.Combine(game, "resourcepacks", HorizonServerPackService.FileName);
        Assert.Equal(HorizonServerPackService.Sha256, HorizonBootstrapper.Updating.ReleaseUpdater.HashFile(pack));
        Assert.Equal(["lang:tr_tr", "resourcePacks:[\"vanilla\",\"file/Other.zip\",\"file/Horizon-Skyblock.zip\"]"], File.ReadAllLines(Path.Combine(game, "options.txt")));
        Assert.Throws<InvalidDataException>(() => HorizonServerPackService.EnsureAt(game, File.ReadAllBytes(pack), new string('0', 64)));
        Directory.Delete(game, true);
    }
}
