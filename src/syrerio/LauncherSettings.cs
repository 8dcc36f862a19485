/*
 * Compile-time settings for the launcher. They cover the remote endpoints for sign-in, file
 * downloads, launcher version and config, and the game manifest, plus the target Minecraft version
 * and Java requirement, the server shown to players, and relative paths for the client jar,
 * modules, config, agent and bundled Java runtime. Because every member is const, its value is
 * copied into each assembly that references it, so changing one means rebuilding those callers
 * too.
 */
namespace syrerio;

public static class LauncherSettings
{
    public const string LauncherVersion = "1.0.0";
    public const string ApiBaseUrl = "https://launcher-site.example";
    public const string AuthApiUrl = "https://launcher-site.example/launcher_api.php";
    public const string FilesBaseUrl = "https://files.launcher-site.example";
    public const string LauncherVersionUrl =
        "https://files.launcher-site.example/launcher/version.json";
    public const string LauncherConfigUrl =
        "https://files.launcher-site.example/launcher/config.json";
    public const string GameManifestUrl =
        "https://files.launcher-site.example/game/manifest.json";
    public const string MojangVersionManifestUrl =
        "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    public const string MinecraftVersion = "1.21.11";
    /// <summary>
    /// The Java major version the game needs, and the default memory ceiling in megabytes (4096 MB
    /// is 4 GB).
    /// </summary>
    public const int RequiredJavaMajorVersion = 21;
    public const int DefaultMaxMemoryMb = 4096;
    public const string ServerName = "Horizon Network";
    public const string ServerAddress = "play.launcher-site.example";
    public const string ClientProfileName = "Horizon Client";
    public const string ClientLauncherName = "Horizon Client";
    public const string ClientVersionType = "release";
    /// <summary>
    /// These paths are relative and use forward slashes, so they only become usable once joined to
    /// a base directory.
    /// </summary>
    public const string HorizonClientJarRelativePath = "client/HorizonClient.jar";
    public const string HorizonClientModulesRelativePath = "client/modules";
    public const string HorizonClientConfigRelativePath = "client/horizon-client.json";
    public const string HorizonClientAgentRelativePath = "client/HorizonClientAgent.jar";
    public const bool ForceBundledJavaRuntime = true;
    public const string ManagedJavaRelativePath = "runtime/java/bin/java.exe";
}
