using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Backend;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PyStudio.Tests;

/// <summary>
/// The headless platform and one backend stand-in for the whole run, with the app's settings
/// pointing at it. Tests run one at a time because Preferences (the signed-in identity among
/// them) are shared, as on a device.
/// </summary>
public static class TestHost
{
    private static readonly Lazy<BackendServer> LazyBackend = new(() =>
    {
        HeadlessPlatform.Init(Path.Combine(Path.GetTempPath(), "pystudio-tests-" + Guid.NewGuid().ToString("N")));
        var backend = BackendServer.StartAsync().GetAwaiter().GetResult();
        HeadlessPlatform.PointAt(backend.BaseUrl);
        return backend;
    });

    private static readonly Lazy<(MauiApp App, Window Window)> LazyApp = new(() =>
    {
        _ = Backend;
        var app = MauiProgram.CreateMauiApp();
        return (app, HeadlessPlatform.CreateWindow(app));
    });

    private static readonly HttpClient Http = new();
    private static string? _consoleToken;

    public static BackendServer Backend => LazyBackend.Value;

    /// <summary>The app as MauiProgram joins it, its window open: Shell.Current is its shell.</summary>
    public static MauiApp App => LazyApp.Value.App;

    public static Window Window => LazyApp.Value.Window;

    public static T Resolve<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// Services of a second start of the app (new singletons): after NewIdentity() they sign in as
    /// another user, while Shell.Current stays the first app's.
    /// </summary>
    public static IServiceProvider NewServices()
    {
        _ = App;
        return MauiProgram.CreateMauiApp().Services;
    }

    /// <summary>Waits for work the app runs without awaiting; fails after the given seconds.</summary>
    public static async Task Until(Func<bool> done, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>The page on top of the Shell's navigation stack.</summary>
    public static Page TopPage() => Shell.Current.Navigation.NavigationStack.Last();

    /// <summary>Forgets the device's identity, so the next sign-in is another user.</summary>
    public static void NewIdentity()
    {
        Preferences.Remove("pyexam_uid");
        Preferences.Remove("pyexam_refresh_token");
    }

    public static (string Uid, string RefreshToken) CurrentIdentity() =>
        (Preferences.Get("pyexam_uid", ""), Preferences.Get("pyexam_refresh_token", ""));

    /// <summary>Makes this device the given user again; a new auth service then refreshes as that user.</summary>
    public static void UseIdentity((string Uid, string RefreshToken) identity)
    {
        Preferences.Set("pyexam_uid", identity.Uid);
        Preferences.Set("pyexam_refresh_token", identity.RefreshToken);
    }

    /// <summary>A loopback address where nothing listens.</summary>
    public static string ClosedUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Writes straight into the database, as its console or the web exam page does for data this
    /// app only reads.
    /// </summary>
    public static async Task PutAsync(string path, object value)
    {
        var response = await Http.PutAsync($"{Backend.BaseUrl}/{path}.json?auth={await ConsoleTokenAsync()}",
            new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    public static async Task<JsonElement> GetAsync(string path)
    {
        var json = await Http.GetStringAsync($"{Backend.BaseUrl}/{path}.json?auth={await ConsoleTokenAsync()}");
        return JsonDocument.Parse(json).RootElement;
    }

    private static async Task<string> ConsoleTokenAsync()
    {
        if (_consoleToken is null)
        {
            var response = await Http.PostAsync($"{Backend.BaseUrl}/v1/accounts:signUp?key=console",
                new StringContent("{\"returnSecureToken\":true}", Encoding.UTF8, "application/json"));
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            _consoleToken = doc.RootElement.GetProperty("idToken").GetString();
        }
        return _consoleToken!;
    }
}
