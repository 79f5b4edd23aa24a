// Stand-in (for tests and local runs) for Firebase anonymous sign-in REST endpoints:
// POST /v1/accounts:signUp and POST /v1/token (refresh), with opaque random tokens kept in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Backend;

internal static class AuthEndpoints
{
    public static void Map(WebApplication app, BackendState state)
    {
        app.MapPost("/v1/accounts:signUp", (HttpContext ctx) =>
        {
            // Any non-empty key is accepted here, unlike Firebase, which rejects a key that is not
            // valid for the project.
            if (string.IsNullOrEmpty(ctx.Request.Query["key"])) return MissingKey();
            var lifetime = state.TokenLifetimeSeconds;
            var (idToken, refreshToken, uid) = state.Tokens.SignUp(lifetime);
            return Http.Json(new JsonObject
            {
                ["kind"] = "identitytoolkit#SignupNewUserResponse",
                ["idToken"] = idToken,
                ["refreshToken"] = refreshToken,
                ["expiresIn"] = lifetime.ToString(),
                ["localId"] = uid,
            });
        });

        app.MapPost("/v1/token", async (HttpContext ctx) =>
        {
            if (string.IsNullOrEmpty(ctx.Request.Query["key"])) return MissingKey();
            string? grantType = null, refreshToken = null;
            if (ctx.Request.HasFormContentType)
            {
                // Reads the refresh fields only from a form body; any other body leaves them null
                // and gives INVALID_REFRESH_TOKEN.
                var form = await ctx.Request.ReadFormAsync();
                (grantType, refreshToken) = (form["grant_type"], form["refresh_token"]);
            }

            var lifetime = state.TokenLifetimeSeconds;
            string? uid = null;
            var idToken = grantType == "refresh_token" && refreshToken is not null
                ? state.Tokens.Refresh(refreshToken, lifetime, out uid) : null;
            if (idToken is null || uid is null)
                return Http.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = "INVALID_REFRESH_TOKEN" } }, 400);
            return Http.Json(new JsonObject
            {
                ["access_token"] = idToken,
                ["expires_in"] = lifetime.ToString(),
                ["token_type"] = "Bearer",
                ["refresh_token"] = refreshToken,
                ["id_token"] = idToken,
                ["user_id"] = uid,
                ["project_id"] = "stand-in",
            });
        });
    }

    private static IResult MissingKey() => Http.Json(new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = 400,
            ["message"] = "API key not valid. Please pass a valid API key.",
            ["status"] = "INVALID_ARGUMENT",
        },
    }, 400);
}

/// <summary>idToken -> (uid, expiry) and refreshToken -> uid.</summary>
internal sealed class TokenStore
{
    private const string UidChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Uid, DateTimeOffset Expires)> _idTokens = new();
    private readonly Dictionary<string, string> _refreshTokens = new();

    public (string IdToken, string RefreshToken, string Uid) SignUp(int lifetimeSeconds)
    {
        var uid = new string(RandomNumberGenerator.GetItems<char>(UidChars, 28));
        var refreshToken = NewToken();
        lock (_gate) _refreshTokens[refreshToken] = uid;
        return (Issue(uid, lifetimeSeconds), refreshToken, uid);
    }

    /// <summary>A new id token for the refresh token's user, or null if the refresh token is unknown.</summary>
    public string? Refresh(string refreshToken, int lifetimeSeconds, out string? uid)
    {
        lock (_gate)
            if (!_refreshTokens.TryGetValue(refreshToken, out uid)) return null;
        // Refresh tokens never expire or rotate here; the same refresh_token is echoed back.
        return Issue(uid, lifetimeSeconds);
    }

    public bool IsValid(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken)) return false;
        lock (_gate)
            return _idTokens.TryGetValue(idToken, out var entry) && entry.Expires > DateTimeOffset.UtcNow;
    }

    private string Issue(string uid, int lifetimeSeconds)
    {
        var idToken = NewToken();
        lock (_gate) _idTokens[idToken] = (uid, DateTimeOffset.UtcNow.AddSeconds(lifetimeSeconds));
        return idToken;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
