/*
 * Drives the interactive sign-in. LoginAsync posts the username and password, plus a remembered
 * device token when the same user signs in again, and Accept turns the reply into SignedIn,
 * CodeRequired or Failed. After CodeRequired, the 32-hex pending token is kept and VerifyAsync
 * must be called next with the six-digit code. CheckProfileAsync can later confirm that the server
 * still agrees with the stored session. Every failure path clears the global session and leaves a
 * user-facing Message.
 */
using System.Text.RegularExpressions;

namespace syrerio.PrivateAccess;

internal sealed class LauncherLoginFlow(AuthService auth)
{
    /// <summary>
    /// Holds the device token that was sent with the login, replaced by a new one if the server
    /// returns one on success.
    /// </summary>
    internal string DeviceToken { get; private set; } = string.Empty;
    internal string Message { get; private set; } = string.Empty;
    private readonly AuthService auth = auth;
    private string expectedUsername = string.Empty;
    private string pendingToken = string.Empty;

    internal async Task<LoginStep> LoginAsync(string username, string password,
        string? savedUser, string? savedDeviceToken)
    {
        CurrentSessionService.Clear();
        // Resets per-attempt state so no token from an earlier attempt carries over.
        pendingToken = DeviceToken = string.Empty;
        expectedUsername = username.Trim();
        if (expectedUsername.Length == 0 || string.IsNullOrEmpty(password))
            return Fail("Kullanıcı adı ve şifre gerekli.");
        var fields = new Dictionary<string, string>
        {
            ["action"] = "login",
            ["username"] = expectedUsername,
            ["password"] = password
        };
        // A saved device token is offered only when the typed name matches the saved user,
        // ignoring case, and the token is 64 lowercase hex characters.
        if (string.Equals(expectedUsername, savedUser, StringComparison.OrdinalIgnoreCase) &&
            CurrentSessionService.IsToken(savedDeviceToken))
        {
            fields["device_2fa_token"] = savedDeviceToken!;
            DeviceToken = savedDeviceToken!;
        }

        var response = await auth.PostAsync(fields);
        return Accept(response, allowCodeRequest: true);
    }

    internal async Task<LoginStep> VerifyAsync(string code, bool rememberDevice)
    {
        // pendingToken is empty unless the previous Accept returned CodeRequired, so calling this
        // out of order fails here.
        if (!CurrentSessionService.IsToken(pendingToken, 32))
            return Fail("Giriş işlemini yeniden başlatmalısın.");
        if (!Regex.IsMatch(code, "\\A[0-9]{6}\\z", RegexOptions.CultureInvariant))
            return Fail("Lütfen 6 haneli kodu gir.");

        var response = await auth.PostAsync(new Dictionary<string, string>
        {
            ["action"] = "verify_2fa",
            ["pending_token"] = pendingToken,
            ["two_factor_code"] = code,
            ["remember_device"] = rememberDevice ? "1" : "0"
        });
        // With allowCodeRequest false, a second "2fa_required" reply is not special-cased and
        // fails as a non-success status.
        return Accept(response, allowCodeRequest: false);
    }

    internal async Task<bool> CheckProfileAsync()
    {
        var before = CurrentSessionService.GetSession();
        if (before is null)
            return false;
        var response = await auth.PostAsync(new Dictionary<string, string>
        {
            ["action"] = "profile",
            ["launcher_token"] = before.Token
        });
        var data = response?.data;
        // User id, username and token must all match the session exactly, compared ordinally.
        if (response?.status == "success" &&
            data is not null &&
            data.user_id == before.UserId &&
            string.Equals(data.username, before.Username, StringComparison.Ordinal) &&
            string.Equals(data.launcher_token, before.Token, StringComparison.Ordinal))
            return true;
        Fail("Hesap girişinden sonraki profil kontrolü başarısız. Tekrar giriş yapmalısın.");
        return false;
    }

    private LoginStep Accept(ApiResponse? response, bool allowCodeRequest)
    {
        if (response is null)
            return Fail("Sunucuya bağlanılamadı. Tekrar deneyebilirsin.");

        if (response.status == "2fa_required" && allowCodeRequest)
        {
            // Requires a 32-hex pending token and the same username, ignoring case, before waiting
            // for a code.
            if (!CurrentSessionService.IsToken(response.data?.pending_token, 32) ||
                !string.Equals(response.data?.username, expectedUsername,
                    StringComparison.OrdinalIgnoreCase))
                return Fail("Sunucunun doğrulama yanıtı eksik. Girişi yeniden dene.");
            pendingToken = response.data!.pending_token!;
            Message = "E-postana gelen güvenlik kodunu gir.";
            return LoginStep.CodeRequired;
        }

        if (response.status != "success")
            return Fail(string.IsNullOrWhiteSpace(response.message)
                ? "Giriş doğrulanamadı." : response.message);
        // A device token is optional, but if present it must be 64 lowercase hex characters.
        if (!string.IsNullOrEmpty(response.data?.device_2fa_token) &&
            !CurrentSessionService.IsToken(response.data.device_2fa_token))
            return Fail("Sunucunun cihaz doğrulama yanıtı geçersiz.");

        if (!CurrentSessionService.TrySet(response.data, expectedUsername))
            return Fail("Hesap oturumu alınamadı. Girişi yeniden dene.");
        try
        {
            // If this throws, the step fails with the exception's message, and Fail clears the
            // session that TrySet has just stored.
            GameInstanceLease.CheckAccount(response.data!.user_id, null);
        }
        catch (InvalidOperationException ex)
        {
            return Fail(ex.Message);
        }
        if (!string.IsNullOrEmpty(response.data?.device_2fa_token))
            DeviceToken = response.data.device_2fa_token;
        pendingToken = string.Empty;
        Message = "Hesap oturumu doğrulandı.";
        return LoginStep.SignedIn;
    }

    private LoginStep Fail(string message)
    {
        CurrentSessionService.Clear();
        Message = message;
        return LoginStep.Failed;
    }
}
