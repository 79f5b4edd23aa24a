// Stand-in server (for tests and local runs) replacing the Firebase Realtime Database REST API,
// Firebase anonymous sign-in and an OpenAI-style chat completions API.
// BackendServer runs it in-process; BackendApp.Create builds the app for both in-process and process use.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

/// <summary>The stand-in server hosted in-process on http://127.0.0.1 with its own in-memory data.</summary>
public sealed class BackendServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly BackendState _state;

    private BackendServer(WebApplication app, BackendState state, string baseUrl)
    {
        _app = app;
        _state = state;
        BaseUrl = baseUrl;
    }

    /// <summary>Binds http://127.0.0.1:{port}; 0 picks a free port.</summary>
    public static async Task<BackendServer> StartAsync(int port = 0)
    {
        var state = new BackendState();
        var app = BackendApp.Create([], state, $"http://127.0.0.1:{port}", quiet: true);
        await app.StartAsync();
        return new BackendServer(app, state, app.Urls.First().TrimEnd('/'));
    }

    /// <summary>For example "http://127.0.0.1:12345" (no trailing slash).</summary>
    public string BaseUrl { get; }

    /// <summary>Lifetime of id tokens issued from now on; default 3600.</summary>
    public int TokenLifetimeSeconds
    {
        get => _state.TokenLifetimeSeconds;
        set => _state.TokenLifetimeSeconds = value;
    }

    /// <summary>The bearer key of the last chat completion request.</summary>
    public string? LastChatKey => _state.LastChatKey;

    /// <summary>The "model" of the last chat completion request.</summary>
    public string? LastChatModel => _state.LastChatModel;

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>All data of one server instance.</summary>
internal sealed class BackendState
{
    public JsonStore Db { get; } = new();
    public TokenStore Tokens { get; } = new();
    public volatile int TokenLifetimeSeconds = 3600;
    public volatile string? LastChatKey;
    public volatile string? LastChatModel;
}

internal static class BackendApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>Builds the app and maps every route. A null url means: --urls / config, else DefaultUrl.</summary>
    public static WebApplication Create(string[] args, BackendState state, string? url, bool quiet)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(BackendApp).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (quiet) builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url ?? builder.Configuration[WebHostDefaults.ServerUrlsKey] ?? DefaultUrl);

        var app = builder.Build();
        AuthEndpoints.Map(app, state);
        ChatEndpoints.Map(app, state);
        DatabaseEndpoints.Map(app, state);
        return app;
    }
}

internal static class Http
{
    // Readable output: no \uXXXX escaping of quotes, apostrophes or non-ASCII text.
    public static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(JsonNode? node, int status = 200) =>
        Results.Content(node?.ToJsonString(Options) ?? "null", "application/json", null, status);

    public static string? Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static async Task<JsonNode?> ReadJsonAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return JsonNode.Parse(await reader.ReadToEndAsync()); // throws JsonException on bad JSON
    }
}
