using System.Net.Http;
using System.Text.Json;

namespace syrerio.PrivateAccess;

// The launcher site's auth API: a form POST answered with {"status","message","data"}.
internal sealed class AuthService(string apiUrl = LauncherSettings.AuthApiUrl)
{
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    // Null when the site can't be reached or answers no JSON.
    internal async Task<ApiResponse?> PostAsync(Dictionary<string, string> fields)
    {
        try
        {
            using var body = new FormUrlEncodedContent(fields);
            using var response = await Client.PostAsync(apiUrl, body);
            return JsonSerializer.Deserialize<ApiResponse>(await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }
}

internal sealed class ApiResponse
{
    public string? status { get; set; }
    public string? message { get; set; }
    public ApiResponseData? data { get; set; }
}

internal sealed class ApiResponseData
{
    public long user_id { get; set; }
    public string? username { get; set; }
    public string? launcher_token { get; set; }
    public string? pending_token { get; set; }
    public string? device_2fa_token { get; set; }
}
