using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using syrerio.PrivateAccess;

namespace Horizon.Tests;

// Everything that signs in shares the launcher's one session, so these run one after another.
public sealed class LauncherAccountTests : IDisposable
{
    const string Pending = "0123456789abcdef0123456789abcdef";
    static readonly string Launcher = new('a', 64), Device = new('d', 64), SavedDevice = new('e', 64);
    readonly LoopbackServer server = new();

    public LauncherAccountTests()
    {
        string Json(object value) => JsonSerializer.Serialize(value);
        server.Routes["/launcher_api.php"] = body =>
        {
            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            var signedIn = new { status = "success", data = new { user_id = 36, username = "TestPlayer01", launcher_token = Launcher, device_2fa_token = Device } };
            string answer = form["action"] switch
            {
                "login" when form["password"] != "secret" => Json(new { status = "error", message = "Şifre hatalı." }),
                "login" when form.GetValueOrDefault("device_2fa_token") == SavedDevice => Json(signedIn),
                "login" => Json(new { status = "2fa_required", data = new { username = "TestPlayer01", pending_token = Pending } }),
                "verify_2fa" when form["pending_token"] == Pending && form["two_factor_code"] == "123456" && form["remember_device"] == "1" => Json(signedIn),
                "verify_2fa" => Json(new { status = "error", message = "Kod hatalı." }),
                "profile" when form["launcher_token"] == Launcher => Json(signedIn),
                _ => "<html>"
            };
            return (200, Encoding.UTF8.GetBytes(answer));
        };
    }

    public void Dispose() { CurrentSessionService.Clear(); server.Dispose(); }

    LauncherLoginFlow Flow() => new(new AuthService(new Uri(server.BaseUri, "launcher_api.php").ToString()));

    [Fact]
    public async Task Login_asks_for_the_code_then_signs_in_and_remembers_the_device()
    {
        var flow = Flow();
        Assert.Equal(LoginStep.CodeRequired, await flow.LoginAsync(" TestPlayer01 ", "secret", null, null));
        Assert.False(CurrentSessionService.HasSession);
        Assert.Equal(LoginStep.SignedIn, await flow.VerifyAsync("123456", rememberDevice: true));
        Assert.Equal((Device, "TestPlayer01"), (flow.DeviceToken, CurrentSessionService.KullaniciAdiAl()));
        Assert.True(await flow.CheckProfileAsync());
        Assert.Equal("TestPlayer01", CurrentSessionService.MinecraftKullaniciAdiAl());

        server.Requests.Clear();
        Assert.Equal(LoginStep.SignedIn, await Flow().LoginAsync("TestPlayer01", "secret", "testplayer01", SavedDevice));
        Assert.Contains("device_2fa_token=" + SavedDevice, Assert.Single(server.Requests));
    }

    [Fact]
    public async Task Login_refuses_empty_fields_a_wrong_password_a_bad_code_and_an_unreachable_site()
    {
        var flow = Flow();
        Assert.Equal(LoginStep.Failed, await flow.LoginAsync("TestPlayer01", "", null, null));
        Assert.Equal("Kullanıcı adı ve şifre gerekli.", flow.Message);
        Assert.Equal(LoginStep.Failed, await flow.LoginAsync("TestPlayer01", "wrong", null, null));
        Assert.Equal("Şifre hatalı.", flow.Message);
        Assert.Single(server.Requests);

        await flow.LoginAsync("TestPlayer01", "secret", null, null);
        Assert.Equal(LoginStep.Failed, await flow.VerifyAsync("12a456", true));
        Assert.Equal("Lütfen 6 haneli kodu gir.", flow.Message);
        Assert.Equal(LoginStep.Failed, await flow.VerifyAsync("654321", true));
        Assert.Equal(("Kod hatalı.", false), (flow.Message, CurrentSessionService.HasSession));
        Assert.False(await flow.CheckProfileAsync());

        server.Routes.Clear();
        Assert.Equal(LoginStep.Failed, await flow.LoginAsync("TestPlayer01", "secret", null, null));
        Assert.Equal("Sunucuya bağlanılamadı. Tekrar deneyebilirsin.", flow.Message);
    }

    [Fact]
    public async Task Account_access_needs_a_session_and_the_private_lobby_its_test_account()
    {
        Assert.Throws<InvalidOperationException>(() => MinecraftProofTestService.VerifyAccountAccess(false));
        await Flow().LoginAsync("TestPlayer01", "secret", "TestPlayer01", SavedDevice);
        MinecraftProofTestService.VerifyAccountAccess(false);
        MinecraftProofTestService.VerifyAccountAccess(true);
        Assert.True(CurrentSessionService.TrySet(new ApiResponseData { user_id = 7, username = "Other", launcher_token = Launcher }, "Other"));
        MinecraftProofTestService.VerifyAccountAccess(false);
        Assert.Throws<InvalidOperationException>(() => MinecraftProofTestService.VerifyAccountAccess(true));
    }
}

public sealed class GameAccessTests
{
    [Fact]
    public void Lease_refuses_another_account_and_a_second_game_while_the_game_runs()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("horizon-lease-").FullName, "lease.json");
        var lease = GameInstanceLease.Take(5, Process.GetCurrentProcess, path);
        var refused = Assert.Throws<InvalidOperationException>(() => GameInstanceLease.CheckAccount(6, path));
        Assert.Contains("Başka bir Horizon hesabıyla", refused.Message);
        GameInstanceLease.CheckAccount(5, path);
        Assert.Throws<InvalidOperationException>(() => GameInstanceLease.Take(5, () => throw new Xunit.Sdk.XunitException("started"), path));
        lease.Dispose();
        GameInstanceLease.CheckAccount(6, path);

        File.WriteAllText(path, JsonSerializer.Serialize(new { AccountId = 5, ProcessId = Environment.ProcessId, StartedUtc = DateTime.UtcNow.AddDays(-3) }));
        GameInstanceLease.CheckAccount(6, path);
    }

    static async Task<string> Ask(int port, object request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n"));
        using var answer = JsonDocument.Parse(await new StreamReader(stream).ReadLineAsync() ?? "");
        var field = answer.RootElement.EnumerateObject().Single();
        return field.Name + ": " + field.Value.GetString();
    }

    [Fact]
    public async Task Bridge_hands_over_proofs_and_completes_when_verified_or_closed()
    {
        var asked = new List<string>();
        await using var bridge = new ClientProofBridge(
            nonce => nonce == "bad" ? throw new InvalidOperationException("Oyun giriş belgesi alınamadı.") : Task.FromResult("proof-" + nonce),
            null,
            (nonce, password, _) => { asked.Add(password); return Task.FromResult("lobby-" + nonce); });
        Assert.Equal("error: Oyun giriş belgesi alınamadı.", await Ask(bridge.Port, new { nonce = "bad" }));
        Assert.Equal("error: Geçersiz bağlantı isteği.", await Ask(bridge.Port, new { other = 1 }));
        Assert.False(bridge.Completion.IsCompleted);
        Assert.Equal("proof: proof-n1", await Ask(bridge.Port, new { nonce = "n1" }));
        Assert.Equal(GameLoginOutcome.Verified, await bridge.Completion);
        Assert.Equal("proof: lobby-n2", await Ask(bridge.Port, new { nonce = "n2", password = "lobi şifresi" }));
        Assert.Equal(["lobi şifresi"], asked);

        var closed = new ClientProofBridge(_ => Task.FromResult(""), null, (_, _, _) => Task.FromResult(""));
        closed.GameExited();
        Assert.Equal(GameLoginOutcome.ClosedBeforeLogin, await closed.Completion);
        await using var disposed = new ClientProofBridge(_ => Task.FromResult(""), null, (_, _, _) => Task.FromResult(""));
        await disposed.DisposeAsync();
        Assert.Equal(GameLoginOutcome.ClosedBeforeLogin, await disposed.Completion);
    }

    static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string Proof(RSA key, string nonce, string audience, long issuedAt)
    {
        var uuid = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:TestPlayer01"));
        uuid[6] = (byte)((uuid[6] & 0x0f) | 0x30);
        uuid[8] = (byte)((uuid[8] & 0x3f) | 0x80);
        var kid = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
        string body = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid })) + "." +
            Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
            {
                iss = "https://launcher-site.example", aud = audience, sub = "36", name = "TestPlayer01",
                uuid = new Guid(uuid, true).ToString("D"), nonce, iat = issuedAt, exp = issuedAt + 30
            }));
        return body + "." + Base64Url(key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void Proof_is_accepted_only_for_its_nonce_audience_and_time()
    {
        using var key = RSA.Create(3072);
        string pem = key.ExportSubjectPublicKeyInfoPem(), nonce = new('1', 64);
        const long now = 1_800_000_000;
        GameProofService.Verify(Proof(key, nonce, "horizon-network-v1", now), pem, nonce, 36, "TestPlayer01", now);
        GameProofService.Verify(Proof(key, nonce, "horizon-lobby-entry-v1", now), pem, nonce, 36, "TestPlayer01", now, "horizon-lobby-entry-v1");
        Assert.Throws<InvalidOperationException>(() => GameProofService.Verify(Proof(key, nonce, "horizon-network-v1", now), pem, new string('2', 64), 36, "TestPlayer01", now));
        Assert.Throws<InvalidOperationException>(() => GameProofService.Verify(Proof(key, nonce, "horizon-lobby-entry-v1", now), pem, nonce, 36, "TestPlayer01", now));
        Assert.Throws<InvalidOperationException>(() => GameProofService.Verify(Proof(key, nonce, "horizon-network-v1", now - 60), pem, nonce, 36, "TestPlayer01", now));
        using var other = RSA.Create(3072);
        Assert.Throws<InvalidOperationException>(() => GameProofService.Verify(Proof(other, nonce, "horizon-network-v1", now), pem, nonce, 36, "TestPlayer01", now));
    }
}
