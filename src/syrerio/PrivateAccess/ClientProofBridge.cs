using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace syrerio.PrivateAccess;

// The game's Horizon agent connects to 127.0.0.1:Port and asks, one JSON line a request, for a proof
// for the server's nonce {"nonce":"…"} or for a lobby proof {"nonce":"…","password":"…"}; each answer
// is one JSON line, {"proof":"…"} or {"error":"…"}.
internal sealed class ClientProofBridge : IAsyncDisposable
{
    private readonly Func<string, Task<string>> proof;
    private readonly Func<string, string, CancellationToken, Task<string>> lobbyProof;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    private readonly TaskCompletionSource<GameLoginOutcome> completion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task serving;

    // port: the loopback port to listen on; null takes a free one.
    internal ClientProofBridge(
        Func<string, Task<string>> proof,
        int? port,
        Func<string, string, CancellationToken, Task<string>> lobbyProof)
    {
        this.proof = proof;
        this.lobbyProof = lobbyProof;
        listener = new TcpListener(IPAddress.Loopback, port ?? 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        serving = ServeAsync();
    }

    internal int Port { get; }

    internal Task<GameLoginOutcome> Completion => completion.Task;

    internal void GameExited()
    {
        completion.TrySetResult(GameLoginOutcome.ClosedBeforeLogin);
        stop.Cancel();
        listener.Stop();
    }

    public async ValueTask DisposeAsync()
    {
        GameExited();
        await serving;
    }

    private async Task ServeAsync()
    {
        var clients = new List<Task>();
        try
        {
            while (true)
                clients.Add(AnswerAsync(await listener.AcceptTcpClientAsync(stop.Token)));
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
        await Task.WhenAll(clients);
    }

    private async Task AnswerAsync(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        try
        {
            while (await reader.ReadLineAsync(stop.Token) is { } line)
            {
                string answer;
                try
                {
                    using var request = JsonDocument.Parse(line);
                    var nonce = request.RootElement.GetProperty("nonce").GetString() ?? string.Empty;
                    var value = request.RootElement.TryGetProperty("password", out var password)
                        ? await lobbyProof(nonce, password.GetString() ?? string.Empty, stop.Token)
                        : await proof(nonce);
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new { proof = value }));
                    completion.TrySetResult(GameLoginOutcome.Verified);
                    continue;
                }
                catch (InvalidOperationException ex) { answer = ex.Message; }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException) { answer = "Geçersiz bağlantı isteği."; }
                await writer.WriteLineAsync(JsonSerializer.Serialize(new { error = answer }));
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
    }
}
