/*
 * Keeps an anonymous identity for the exam feature. GetIdTokenAsync reuses the token held in
 * memory while it is fresh. When no refresh token is stored it signs up, and otherwise it
 * exchanges the stored refresh token for a new id token. Keep stores whatever either call returns.
 * A semaphore lets one caller at a time run this, so concurrent requests wait for a single sign-up
 * or refresh instead of starting several. Any failure ends as a null token rather than an
 * exception.
 */
using System.Text.Json;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

/// <summary>
/// Anonymous sign-in over the identity REST API. The uid and refresh token are kept in
/// Preferences, so the device keeps its identity across runs; the id token lives in memory and
/// is refreshed shortly before it expires.
/// </summary>
public class PyExamAuthService : IPyExamAuthService
{
    // The Firebase project's Web API key (it names the project; the database rules guard the data).
    private const string WebApiKey = "YOUR_WEB_API_KEY";

    /// <summary>
    /// The endpoints are read from Preferences, falling back to the public defaults, so setting
    /// those keys redirects every later call.
    /// </summary>
    private static string AuthUrl => Preferences.Get("pyexam_auth_url", "https://identitytoolkit.googleapis.com/v1");
    private static string TokenUrl => Preferences.Get("pyexam_token_url", "https://securetoken.googleapis.com/v1");

    /// <summary>
    /// One client serves the whole life of this service; the 10-second timeout turns a hung call
    /// into an exception that ends as null.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _idToken;
    private DateTime _expiresAtUtc;

    public string? Uid
    {
        get
        {
            var uid = Preferences.Get("pyexam_uid", "");
            return string.IsNullOrEmpty(uid) ? null : uid;
        }
    }

    public async Task<string?> GetIdTokenAsync()
    {
        // The gate is held across the network call, so a second caller waits and then finds the
        // fresh token in the first check.
        await _gate.WaitAsync();
        try
        {
            // A token within a minute of expiring is replaced before use.
            if (_idToken is not null && DateTime.UtcNow < _expiresAtUtc.AddMinutes(-1))
                return _idToken;

            var refreshToken = Preferences.Get("pyexam_refresh_token", "");
            // With no stored refresh token a new anonymous account is made; with one, the refresh
            // keeps the device on its existing uid.
            return string.IsNullOrEmpty(refreshToken) ? await SignUpAsync() : await RefreshAsync(refreshToken);
        }
        catch
        {
            // Network errors, timeouts and missing JSON properties all end here as null, and the
            // handler and the subscription service treat null as not signed in.
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> SignUpAsync()
    {
        var response = await _http.PostAsync($"{AuthUrl}/accounts:signUp?key={WebApiKey}",
            new StringContent("{\"returnSecureToken\":true}", System.Text.Encoding.UTF8, "application/json"));
        if (!response.IsSuccessStatusCode)
            return null;

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        return Keep(root.GetProperty("localId").GetString(), root.GetProperty("idToken").GetString(),
            root.GetProperty("refreshToken").GetString(), root.GetProperty("expiresIn").GetString());
    }

    private async Task<string?> RefreshAsync(string refreshToken)
    {
        var response = await _http.PostAsync($"{TokenUrl}/token?key={WebApiKey}",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
            }));
        if (!response.IsSuccessStatusCode)
            return null;

        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = doc.RootElement;
        return Keep(root.GetProperty("user_id").GetString(), root.GetProperty("id_token").GetString(),
            root.GetProperty("refresh_token").GetString(), root.GetProperty("expires_in").GetString());
    }

    private string? Keep(string? uid, string? idToken, string? refreshToken, string? expiresIn)
    {
        // Without both a uid and an id token nothing is stored, so a partial response leaves the
        // earlier state as it was.
        if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken))
            return null;

        Preferences.Set("pyexam_uid", uid);
        // A response with no refresh token keeps the one already stored.
        if (!string.IsNullOrEmpty(refreshToken))
            Preferences.Set("pyexam_refresh_token", refreshToken);

        _idToken = idToken;
        // expiresIn is a count of seconds held as a string. For example, "3600" keeps the token
        // for an hour, and the one-minute margin replaces it after 59 minutes. Text that doesn't
        // parse also counts as 3600.
        _expiresAtUtc = DateTime.UtcNow.AddSeconds(int.TryParse(expiresIn, out var seconds) ? seconds : 3600);
        return idToken;
    }
}
