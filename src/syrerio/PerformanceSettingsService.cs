/*
 * Stores performance settings as JSON in the user's application-data folder and applies them to a
 * game directory's options.txt. Load, Save, BuildJvmArguments and ApplyMinecraftOptions all pass
 * through Sanitize, which limits memory and FPS to fixed allowed sets and clamps both distances to
 * ranges. Save writes a new OptionsRevision, and ApplyMinecraftOptions compares it with a marker
 * file next to options.txt. As a result, each saved revision rewrites the four managed keys at
 * most once, and edits the player makes in between are left alone. BuildJvmArguments yields
 * garbage-collector flags only when UseOptimizedJvmArgs is set.
 */
using System.IO;
using System.Text.Json;

namespace syrerio;

public sealed class PerformanceSettings
{
    public int MaxMemoryMb { get; set; } = LauncherSettings.DefaultMaxMemoryMb;
    public int RenderDistance { get; set; } = 10;
    public int SimulationDistance { get; set; } = 6;
    public bool EnableVSync { get; set; }
    public int MaxFps { get; set; } = 120;
    public bool UseOptimizedJvmArgs { get; set; } = true;
    /// <summary>
    /// Revision assumed for settings that have never been saved; ApplyMinecraftOptions also falls
    /// back to it when the value is blank.
    /// </summary>
    public string OptionsRevision { get; set; } = "legacy-v1";
}

public static class PerformanceSettingsService
{
    private static readonly string SettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyreRio");
    private static readonly string SettingsPath = Path.Combine(SettingsDir, "performance-settings.json");

    /// <summary>
    /// Any exception (unreadable file or malformed JSON) returns sanitized defaults, and so does a
    /// JSON null; property names match case-insensitively.
    /// </summary>
    public static PerformanceSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return Sanitize(new PerformanceSettings());

            var json = File.ReadAllText(SettingsPath);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return Sanitize(JsonSerializer.Deserialize<PerformanceSettings>(json, options) ?? new PerformanceSettings());
        }
        catch
        {
            return Sanitize(new PerformanceSettings());
        }
    }

    public static void Save(PerformanceSettings settings)
    {
        Directory.CreateDirectory(SettingsDir);
        settings = Sanitize(settings);
        // A new GUID on every save makes the revision differ from the marker, so the next
        // ApplyMinecraftOptions rewrites options even when the values are unchanged. The caller's
        // object is changed too, because Sanitize returns the same instance.
        settings.OptionsRevision = Guid.NewGuid().ToString("N");
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Mutates and returns the same instance. Examples: MaxMemoryMb 5000 is not in the list and
    /// becomes DefaultMaxMemoryMb, RenderDistance 60 becomes 50, SimulationDistance 2 becomes 4,
    /// and MaxFps 100 becomes 120.
    /// </summary>
    public static PerformanceSettings Sanitize(PerformanceSettings settings)
    {
        settings.MaxMemoryMb = ClampToAllowed(settings.MaxMemoryMb, new[] { 2048, 3072, 4096, 6144, 8192 }, LauncherSettings.DefaultMaxMemoryMb);
        settings.RenderDistance = Clamp(settings.RenderDistance, 4, 50);
        settings.SimulationDistance = Clamp(settings.SimulationDistance, 4, 16);
        settings.MaxFps = ClampToAllowed(settings.MaxFps, new[] { 60, 120, 144, 240, 260 }, 120);
        return settings;
    }

    public static IEnumerable<string> BuildJvmArguments(PerformanceSettings settings)
    {
        settings = Sanitize(settings);
        // As an iterator, none of this body, including Sanitize, runs until the result is
        // enumerated; with the flag off, the sequence is empty.
        if (!settings.UseOptimizedJvmArgs) yield break;
        yield return "-XX:+UseG1GC";
        yield return "-XX:+ParallelRefProcEnabled";
        yield return "-XX:MaxGCPauseMillis=100";
        yield return "-XX:+DisableExplicitGC";
    }

    public static void ApplyMinecraftOptions(string gameDir, PerformanceSettings settings)
    {
        settings = Sanitize(settings);
        Directory.CreateDirectory(gameDir);
        var path = Path.Combine(gameDir, "options.txt");
        var marker = Path.Combine(gameDir, "horizon-options-revision.txt");
        var revision = string.IsNullOrWhiteSpace(settings.OptionsRevision) ? "legacy-v1" : settings.OptionsRevision;
        // An existing options.txt with no marker is left as it is: the current revision is only
        // recorded. Only a later revision then triggers a rewrite. A missing options.txt is
        // created with the four keys.
        if (File.Exists(path))
        {
            if (!File.Exists(marker))
            {
                File.WriteAllText(marker, revision);
                return;
            }
            if (File.ReadAllText(marker).Trim() == revision) return;
        }
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        SetOption(lines, "renderDistance", settings.RenderDistance.ToString());
        SetOption(lines, "simulationDistance", settings.SimulationDistance.ToString());
        SetOption(lines, "maxFps", settings.MaxFps.ToString());
        SetOption(lines, "enableVsync", settings.EnableVSync ? "true" : "false");
        // The lines are written to a temporary file first and moved over options.txt in one step.
        // The marker is written last, so if an earlier step throws, the next call tries again.
        var temporaryPath = path + ".horizon-tmp";
        File.WriteAllLines(temporaryPath, lines);
        File.Move(temporaryPath, path, overwrite: true);
        File.WriteAllText(marker, revision);
    }


    /// <summary>
    /// A missing file gives false; otherwise any line equal to fullscreen:true after trimming, in
    /// any letter case, gives true.
    /// </summary>
    internal static bool IsFullscreen(string gameDir) =>
        File.Exists(Path.Combine(gameDir, "options.txt"))
        && File.ReadLines(Path.Combine(gameDir, "options.txt")).Any(line => line.Trim().Equals("fullscreen:true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Replaces only the first line that starts with the key and a colon, in any letter case,
    /// keeping the given key's casing; it appends the line if none matches. Example:
    /// renderDistance:12 becomes renderDistance:10.
    /// </summary>
    private static void SetOption(List<string> lines, string key, string value)
    {
        var prefix = key + ":";
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                lines[i] = prefix + value;
                return;
            }
        }

        lines.Add(prefix + value);
    }

    private static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// Exact membership only, with no rounding to the nearest value: 130 FPS falls back to 120, not
    /// to 144.
    /// </summary>
    private static int ClampToAllowed(int value, int[] allowed, int fallback)
    {
        return allowed.Contains(value) ? value : fallback;
    }
}
