/*
 * Launches the game for the signed-in account and connects it to the proof service. TestAsync
 * checks account access and, for the private test target, first requires a local listener on port
 * 25570 within three seconds. It then picks either a fresh timestamped folder or the account's
 * persistent profile directory, and builds a ClientProofBridge whose callbacks fetch ordinary or
 * lobby proofs and log how long each proof request took. The result is the bridge's completion,
 * and the bridge is disposed if the launch throws. VerifyFile compares a file's SHA-256 with an
 * expected hex digest.
 */
using System.IO;
using System.Security.Cryptography;

namespace syrerio.PrivateAccess;

/// <summary>
/// Forwards to the root-namespace launcher of the same name; the global:: qualifier stops the call
/// from resolving to this class and recursing.
/// </summary>
internal static class MinecraftLaunchService
{
    internal static Task BaslatProofTestAsync(
        Action<string> status,
        ClientProofBridge bridge,
        string isolatedRoot,
        Action? gameWindowShown = null)
    {
        return global::syrerio.MinecraftLaunchService.BaslatProofTestAsync(
            status,
            bridge,
            isolatedRoot,
            gameWindowShown);
    }
}

internal static class MinecraftProofTestService
{
    internal const string ClientHash =
        "a40afae4f6ede69672aeb72044b66d93ed1f77ad345dd890a5eb0a4b1a6a4506";
    internal const string AgentHash =
        "1e0467028fcd388ed2b84ae167b5cb1e32dfd1e8880a96dc6335ef91873cb725";

    /// <summary>
    /// A missing file and a wrong hash raise the same message. The comparison ignores case because
    /// ToHexString returns uppercase.
    /// </summary>
    internal static void VerifyFile(string? path, string expected, string message)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException(message);
        using var input = File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(input));
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(message);
    }

    internal static void VerifyAccountAccess(bool privateTunnel)
    {
        // Needs both AccountTestMode flags and a live session, otherwise it reports that sign-in
        // is required.
        if (!AccountTestMode.CheckMinecraftProof || !AccountTestMode.Enabled ||
            !CurrentSessionService.HasSession)
            throw new InvalidOperationException(
                "Önce Horizon hesabına giriş yapmalısın.");
        var session = CurrentSessionService.GetSession()!;
        // The private tunnel is limited to one specific account, matched by id and by the exact,
        // case-sensitive name.
        if (privateTunnel &&
            (session.UserId != 36 || session.Username != "TestPlayer01"))
            throw new InvalidOperationException(
                "Bu özel lobi denemesi yalnızca hazırlanan test hesabına açık.");
    }

    internal static async Task<GameLoginOutcome> TestAsync(
        Action<string> status,
        Action? gameWindowShown = null)
    {
        VerifyAccountAccess(LauncherServerTarget.IsPrivateTest(AppContext.BaseDirectory));
        if (LauncherServerTarget.IsPrivateTest(AppContext.BaseDirectory))
        {
            using var tunnel = new System.Net.Sockets.TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                await tunnel.ConnectAsync("127.0.0.1", 25570, timeout.Token);
            }
            catch (Exception)
            {
                throw new InvalidOperationException(
                    "Test tüneline ulaşılamadı. SSH tüneli penceresini açıp tekrar giriş yap.");
            }
        }
        // Test runs get a UTC timestamp plus a GUID, so two runs never share a folder; otherwise
        // the account's persistent profile is used.
        var root = LauncherServerTarget.IsPrivateTest(AppContext.BaseDirectory)
            ? Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory,
                "..",
                "oyun-testleri",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")))
            : PlayerGameDirectory.Prepare(
                CurrentSessionService.GetSession()!.UserId,
                CurrentSessionService.MinecraftKullaniciAdiAl());
        // Captured once here, so later lobby requests are refused if another account signs in
        // meanwhile.
        var admittedAccount = CurrentSessionService.GetSession()!.UserId;
        var proofs = new GameProofService();
        var bridge = new ClientProofBridge(async nonce =>
        {
            var timing = System.Diagnostics.Stopwatch.StartNew();
            var success = false;
            try
            {
                var proof = await proofs.RequestAsync(nonce);
                success = true;
                return proof;
            }
            finally
            {
                // Logging errors are swallowed so a log failure cannot replace the proof or the
                // original exception. success stays false when the request throws.
                try
                {
                    var logs = Path.Combine(root, "logs");
                    Directory.CreateDirectory(logs);
                    File.AppendAllText(Path.Combine(logs, "connection-timings.log"),
                        DateTime.UtcNow.ToString("O") +
                        " proofHttpMs=" + timing.ElapsedMilliseconds +
                        " success=" + success + Environment.NewLine);
                }
                catch (Exception) { }
            }
        },
            null,
        (nonce, password, cancel) =>
            proofs.RequestLobbyAsync(nonce, password, admittedAccount, cancel));
        try
        {
            await MinecraftLaunchService.BaslatProofTestAsync(
                status,
                bridge,
                root,
                gameWindowShown);
            // This status is shown only after the launch call returns without throwing.
            status(
                "Minecraft açıldı. Çok Oyunculu listesinden " + LauncherServerTarget.Name + " sunucusunu seçip Bağlan'a bas.");
            return await bridge.Completion;
        }
        catch
        {
            // Disposed only on failure; the bare throw rethrows with the original stack.
            await bridge.DisposeAsync();
            throw;
        }
    }
}
