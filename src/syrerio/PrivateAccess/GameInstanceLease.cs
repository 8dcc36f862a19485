using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace syrerio.PrivateAccess;

// One game at a time: the lease file names the account and the game process that holds it,
// and a lease whose game no longer runs is free.
internal sealed class GameInstanceLease : IDisposable
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Horizon", "game-instance.json");
    private readonly string path;

    private GameInstanceLease(string path, Process game)
    {
        this.path = path;
        Game = game;
    }

    internal Process Game { get; }

    // leasePath: the lease file; null means the user's own under AppData/Horizon.
    internal static void CheckAccount(long accountId, string? leasePath)
    {
        var holder = ReadLive(leasePath ?? DefaultPath);
        if (holder is not null && holder.AccountId != accountId)
            throw new InvalidOperationException(
                "Başka bir Horizon hesabıyla açılan oyun hâlâ çalışıyor. Önce o oyunu kapatmalısın.");
    }

    internal static GameInstanceLease Take(long accountId, Func<Process> start, string? leasePath = null)
    {
        var path = leasePath ?? DefaultPath;
        CheckAccount(accountId, path);
        if (ReadLive(path) is not null)
            throw new InvalidOperationException("Bu hesapla açılan oyun zaten çalışıyor.");
        var game = start();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new Holder(accountId, game.Id, game.StartTime.ToUniversalTime())));
        return new GameInstanceLease(path, game);
    }

    public void Dispose()
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Holder>(File.ReadAllText(path))?.ProcessId == Game.Id)
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    private static Holder? ReadLive(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var holder = JsonSerializer.Deserialize<Holder>(File.ReadAllText(path));
            if (holder is null) return null;
            using var process = Process.GetProcessById(holder.ProcessId);
            var started = process.StartTime.ToUniversalTime();
            return !process.HasExited && (started - holder.StartedUtc).Duration() < TimeSpan.FromSeconds(2) ? holder : null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or JsonException or
            System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed record Holder(long AccountId, int ProcessId, DateTime StartedUtc);
}
