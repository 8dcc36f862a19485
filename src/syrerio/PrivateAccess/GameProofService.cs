/*
 * Fetches and checks a short-lived signed login proof for the game. A request posts the nonce and
 * the session's launcher token to the game auth endpoint; the lobby variant also sends the
 * username and password. It then parses the JSON reply, loads an embedded PEM public key and runs
 * Verify before returning the proof. Verify treats the proof as a compact RS256 JWT with an exact
 * header and claim set, a key of at least 3072 bits whose SHA-256 matches kid, matching identity
 * and nonce claims, a lifetime of at most 30 seconds, and a uuid derived from the name.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace syrerio.PrivateAccess;

internal sealed class GameProofService
{
    /// <summary>
    /// One shared client for all requests. Redirects are off, so the POST reaches only the fixed
    /// address; cookies are off; calls time out after 12 seconds; and buffered replies are capped
    /// at 131072 bytes (128 KiB).
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(12),
        MaxResponseContentBufferSize = 131072
    };
    /// <summary>
    /// Separate audiences keep an ordinary proof from being accepted where a lobby proof is
    /// expected, and the reverse.
    /// </summary>
    private const string Audience = "horizon-network-v1";
    private const string LobbyAudience = "horizon-lobby-entry-v1";

    internal Task<string> RequestAsync(string nonce)
    {
        return RequestCoreAsync(nonce, null);
    }

    internal Task<string> RequestLobbyAsync(
        string nonce,
        string password,
        long admittedAccount,
        CancellationToken cancel)
    {
        // Rejects a non-positive account id or an empty password before any network call is made.
        if (admittedAccount < 1 || string.IsNullOrEmpty(password))
            throw new InvalidOperationException();
        return RequestCoreAsync(nonce, password, admittedAccount, cancel);
    }

    private async Task<string> RequestCoreAsync(
        string nonce,
        string? password,
        long admittedAccount = 0,
        CancellationToken cancel = default)
    {
        var session = CurrentSessionService.GetSession() ??
            throw new InvalidOperationException("Önce Horizon hesabına giriş yapmalısın.");
        if (!Regex.IsMatch(nonce, "\\A[0-9a-f]{64}\\z"))
            throw new InvalidOperationException("Geçersiz bağlantı isteği.");

        try
        {
            var lobby = password is not null;
            // admittedAccount is the id captured at launch, so if a different account has signed
            // in since then, the lobby request is refused.
            if (lobby && session.UserId != admittedAccount)
                throw new InvalidOperationException();
            var fields = new Dictionary<string, string>
            {
                ["action"] = lobby ? "lobby_issue" : "issue",
                ["nonce"] = nonce,
                ["launcher_token"] = session.Token
            };
            // Only lobby requests carry the username and password.
            if (password is not null)
            {
                fields["username"] = session.Username;
                fields["password"] = password;
            }
            using var body = new FormUrlEncodedContent(
                fields);
            using var response = await Client.PostAsync(
                new Uri("https://launcher-site.example/game_auth.php"),
                body,
                cancel);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    "Site oyun girişini henüz onaylayamadı. Dosyaların yüklendiğini kontrol etmeliyiz.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            if (root.GetProperty("status").GetString() != "success")
                throw new InvalidOperationException("Oyun giriş belgesi alınamadı.");
            var proof = root.GetProperty("data").GetProperty("proof").GetString() ?? "";
            // The verification key ships as an embedded resource and is looked up by its exact
            // manifest name.
            await using var stream = typeof(GameProofService).Assembly.GetManifestResourceStream(
                "Horizon.GameAuth.PublicKey") ??
                throw new InvalidOperationException("Oyun doğrulama anahtarı bulunamadı.");
            using var reader = new StreamReader(stream);
            // "now" is read after the reply arrives, so the iat and exp checks run against the
            // local clock at verification time.
            Verify(proof, await reader.ReadToEndAsync(), nonce, session.UserId, session.Username,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), lobby ? LobbyAudience : Audience);
            return proof;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or
            KeyNotFoundException)
        {
            // Reached for transport, timeout, cancellation, JSON and missing-property errors. An
            // InvalidOperationException from the status checks or from Verify is not caught here
            // and keeps its own message.
            throw new InvalidOperationException(
                "Oyun giriş doğrulamasına ulaşılamadı. Tekrar deneyebiliriz.");
        }
    }

    internal static void Verify(
        string proof,
        string publicPem,
        string nonce,
        long userId,
        string username,
        long now,
        string expectedAudience = Audience)
    {
        try
        {
            // Caps the proof at 4096 characters and requires the nonce to be exactly 64 lowercase
            // hex characters.
            Require(proof.Length <= 4096 &&
                Regex.IsMatch(nonce, "\\A[0-9a-f]{64}\\z"));
            var parts = proof.Split('.');
            Require(parts.Length == 3);
            // The strict UTF-8 decoder throws on malformed bytes. That exception derives from
            // ArgumentException, so it ends in the single rewrapped error.
            using var header = JsonDocument.Parse(
                new UTF8Encoding(false, true).GetString(Decode(parts[0])));
            Fields(header.RootElement, ["alg", "typ", "kid"]);
            Require(header.RootElement.GetProperty("alg").GetString() == "RS256" &&
                header.RootElement.GetProperty("typ").GetString() == "JWT");
            using var key = RSA.Create();
            key.ImportFromPem(publicPem.AsSpan());
            Require(key.KeySize >= 3072);
            // kid must be the lowercase hex SHA-256 of the key's DER SubjectPublicKeyInfo, which
            // ties the token to this exact key.
            var publicKeyId = Convert.ToHexString(SHA256.HashData(
                key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
            Require(header.RootElement.GetProperty("kid").GetString() == publicKeyId);
            // The signature covers the ASCII text "header.payload" exactly as encoded, which is
            // the JWS signing input.
            Require(key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            using var payload = JsonDocument.Parse(
                new UTF8Encoding(false, true).GetString(Decode(parts[1])));
            var root = payload.RootElement;
            Fields(root, [
                "iss", "aud", "sub", "name", "uuid", "nonce", "iat", "exp"
            ]);
            Require((expectedAudience == Audience ||
                expectedAudience == LobbyAudience) &&
                root.GetProperty("iss").GetString() == "https://launcher-site.example" &&
                root.GetProperty("aud").GetString() == expectedAudience &&
                userId > 0 &&
                root.GetProperty("sub").GetString() ==
                userId.ToString(CultureInfo.InvariantCulture) &&
                Regex.IsMatch(username, "\\A[A-Za-z0-9_]{1,16}\\z") &&
                root.GetProperty("name").GetString() == username &&
                root.GetProperty("nonce").GetString() == nonce);
            // Worked example with now=1000: iat 1003 and exp 1020 pass (iat may be up to 5 seconds
            // ahead). iat 990 with exp 1025 fails because the span is 35 seconds. Any exp of 1000
            // or less fails as expired.
            var issuedAt = root.GetProperty("iat").GetInt64();
            var expiresAt = root.GetProperty("exp").GetInt64();
            Require(issuedAt > 0 &&
                issuedAt <= now + 5 &&
                expiresAt > now &&
                expiresAt > issuedAt &&
                expiresAt - issuedAt <= 30);

            // A name-based UUID: the MD5 of "OfflinePlayer:" plus the name, with the version
            // nibble set to 3 and the variant bits to 10. The big-endian Guid constructor keeps
            // the "D" string in the hash's byte order.
            var bytes = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
            bytes[6] = (byte)((bytes[6] & 0x0f) | 0x30);
            bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
            Require(root.GetProperty("uuid").GetString() ==
                new Guid(bytes, true).ToString("D"));
        }
        catch (Exception ex) when (
            ex is JsonException or CryptographicException or FormatException or
            InvalidOperationException or ArgumentException or OverflowException)
        {
            // Any parse, crypto, base64, decoding or Require failure collapses into this one
            // user-facing message.
            throw new InvalidOperationException(
                "Oyun giriş belgesi doğrulanamadı. Bilgisayar saatini ve site ayarlarını kontrol etmeliyiz.");
        }
    }

    /// <summary>
    /// Demands an object whose property names are exactly the expected set. The Distinct check
    /// matters because JsonDocument keeps duplicate names: kid listed twice gives 4 names against 3
    /// expected, so it fails.
    /// </summary>
    private static void Fields(JsonElement element, params string[] expected)
    {
        Require(element.ValueKind == JsonValueKind.Object);
        var names = element.EnumerateObject().Select(static field => field.Name).ToArray();
        Require(names.Length == expected.Length &&
            names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
            names.ToHashSet(StringComparer.Ordinal).SetEquals(expected));
    }

    /// <summary>
    /// Decodes unpadded base64url and adds back the padding: a length of 6 gets "==", and a length
    /// of 8 gets none. The re-encode comparison rejects non-canonical input, such as nonzero
    /// trailing bits. An empty string fails the regex.
    /// </summary>
    private static byte[] Decode(string value)
    {
        Require(Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\z"));
        var bytes = Convert.FromBase64String(
            value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        Require(Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') == value);
        return bytes;
    }

    /// <summary>
    /// Every failed check throws InvalidOperationException, and Verify's catch turns it into its
    /// own message.
    /// </summary>
    private static void Require(bool valid)
    {
        if (!valid)
            throw new InvalidOperationException("Invalid game proof");
    }
}
