// Stand-in server (for tests and local runs) replacing the Firebase Realtime Database REST API,
// Firebase anonymous sign-in and an OpenAI-style chat completions API.
// Usage: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
namespace Backend;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var app = BackendApp.Create(args, new BackendState(), url: null, quiet: false);
        await app.RunAsync();
    }
}
