/*
 * Holds the one signed-in launcher account for the whole process, behind a single lock. TrySet
 * accepts a sign-in reply only when it has a positive user id, a 64-character lowercase hex token
 * and a username equal, ignoring case, to the name the user typed; any rejection leaves no session
 * at all. Other code reads the session, its username, or a game-ready name that throws unless a
 * session exists and the name fits the game's 1–16 character rule.
 */
using System.Text.RegularExpressions;

namespace syrerio.PrivateAccess;

public static class CurrentSessionService
{
    private static readonly object Gate = new();
    /// <summary>
    /// A null value means signed out; every read and write of this field takes the Gate lock.
    /// </summary>
    private static LauncherAccountSession? session;

    /// <summary>
    /// True only for exactly `length` lowercase hex characters; \A and \z reject a trailing newline
    /// that $ would allow. For example, 64 lowercase hex digits pass, while 63 digits or any
    /// uppercase letter fail, and null gives false.
    /// </summary>
    internal static bool IsToken(string? value, int length = 64)
    {
        return value is not null && Regex.IsMatch(
            value,
            "\\A[0-9a-f]{" + length + "}\\z",
            RegexOptions.CultureInvariant);
    }

    internal static bool TrySet(ApiResponseData? data, string expectedUsername)
    {
        // Clearing first means a failed attempt never leaves an earlier account signed in.
        Clear();
        if (data is null ||
            data.user_id <= 0 ||
            !IsToken(data.launcher_token) ||
            string.IsNullOrWhiteSpace(data.username) ||
            data.username.Length > 128 ||
            !string.Equals(
                data.username,
                expectedUsername,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The stored name is the server's spelling, not the typed one: typing "steve" when the
        // server answers "Steve" stores "Steve".
        lock (Gate)
            session = new LauncherAccountSession(
                data.user_id,
                data.username,
                data.launcher_token);
        return true;
    }

    internal static LauncherAccountSession? GetSession()
    {
        lock (Gate)
            return session;
    }

    public static bool HasSession
    {
        get
        {
            lock (Gate)
                return session is not null;
        }
    }

    public static void Clear()
    {
        lock (Gate)
            session = null;
    }

    public static string KullaniciAdiAl()
    {
        lock (Gate)
            return session?.Username ?? string.Empty;
    }

    /// <summary>
    /// Throws one of two messages: no session, or an account name that is not a valid 1–16
    /// character game name of letters, digits and underscores.
    /// </summary>
    public static string MinecraftKullaniciAdiAl()
    {
        var username = KullaniciAdiAl();
        if (!HasSession)
            throw new InvalidOperationException(
                "Oyunu açmadan önce Horizon hesabına giriş yapmalısın.");
        if (!Regex.IsMatch(username, "\\A[A-Za-z0-9_]{1,16}\\z", RegexOptions.CultureInvariant))
            throw new InvalidOperationException(
                "Hesabının oyun adı eşleştirmesi hazırlanmalı. Oyun adı 1–16 harf, rakam veya alt çizgiden oluşmalı.");
        return username;
    }
}

internal sealed class LauncherAccountSession(
    long userId,
    string username,
    string token)
{
    public long UserId { get; } = userId;
    public string Username { get; } = username;
    internal string Token { get; } = token;
}
