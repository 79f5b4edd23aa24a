/*
 * Builds the app's dependency-injection container. The services other than the AI service are
 * singletons, and so are the four tab pages and the shell. Every view model and the AI service are
 * transient, so each resolve makes a new one. The AI service comes from a factory that reads saved
 * preferences when it is resolved, so a view model that resolves it inside a new scope gets the
 * settings as they stand at that moment. Nothing is resolved here; Build runs after every
 * registration.
 */
using Microsoft.Extensions.Configuration;
using PyStudio.Services;
using PyStudio.Services.Interfaces;
using PyStudio.ViewModels;
using PyStudio.Views;

namespace PyStudio;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Services
        builder.Services.AddSingleton<IPyExamAuthService, PyExamAuthService>();
        builder.Services.AddSingleton<IPyExamService, PyExamService>();
        builder.Services.AddSingleton<IPyExamExamService, PyExamExamService>();
        builder.Services.AddSingleton<IPyExamSubscriptionService, PyExamSubscriptionService>();
        builder.Services.AddSingleton<IPyExamBillingService, PyExamBillingService>();
        // As singletons, one executor keeps the found Python path and version for every consumer,
        // and one auth service keeps its in-memory id token for every consumer.
        builder.Services.AddSingleton<IPythonExecutor, PythonExecutor>();
        builder.Services.AddSingleton<IFileService, FileService>();
        builder.Services.AddSingleton<IThemeService, ThemeService>();
        // Made anew for each request from the chosen provider's saved settings, so a key saved in
        // Settings takes effect at once.
        builder.Services.AddTransient<IAiService>(_ => CreateAiService());

        // View models
        builder.Services.AddTransient<EditorViewModel>();
        builder.Services.AddTransient<ChatViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<PyExamViewModel>();
        builder.Services.AddTransient<PyExamClassDashboardViewModel>();
        builder.Services.AddTransient<PyExamChallengeViewModel>();
        builder.Services.AddTransient<PyExamChallengeReviewViewModel>();
        builder.Services.AddTransient<PyExamLeaderboardViewModel>();
        builder.Services.AddTransient<PyExamPresetLibraryViewModel>();
        builder.Services.AddTransient<PyExamRevisionsViewModel>();
        builder.Services.AddTransient<PyExamRevisionPlayerViewModel>();
        builder.Services.AddTransient<PyExamMyResultsViewModel>();
        builder.Services.AddTransient<PyExamExamReviewViewModel>();
        builder.Services.AddTransient<PyExamAdminViewModel>();
        builder.Services.AddTransient<PyExamExamsListViewModel>();
        builder.Services.AddTransient<PyExamExamEditorViewModel>();
        builder.Services.AddTransient<PyExamExamManageViewModel>();
        builder.Services.AddTransient<PyExamExamLeagueViewModel>();
        builder.Services.AddTransient<PyExamSeasonViewModel>();
        builder.Services.AddTransient<PyExamQuestionBankViewModel>();

        // Tab pages and the shell
        builder.Services.AddSingleton<EditorPage>();
        builder.Services.AddSingleton<ChatPage>();
        builder.Services.AddSingleton<SettingsPage>();
        builder.Services.AddSingleton<PyExamPage>();
        builder.Services.AddSingleton<AppShell>();

        return builder.Build();
    }

    /// <summary>OpenAiService for the chosen provider (Groq or OpenAI) when it has a key, else MockAiService.</summary>
    private static IAiService CreateAiService()
    {
        // Any saved provider other than "Groq" selects the OpenAI settings, and "Groq" is also the
        // default when nothing has been saved.
        var groq = Preferences.Get("ai_provider", "Groq") == "Groq";
        var key = Preferences.Get(groq ? "groq_api_key" : "openai_api_key", "");
        // A missing or whitespace-only key gives the mock service, so resolving IAiService never
        // needs a key.
        if (string.IsNullOrWhiteSpace(key)) return new MockAiService();

        // Both providers use the same OpenAI:* configuration keys because both go through
        // OpenAiService; only the key, the model and the base URL differ.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OpenAI:ApiKey"] = key,
            ["OpenAI:Model"] = groq ? Preferences.Get("groq_model", "llama-3.3-70b-versatile") : Preferences.Get("openai_model", "gpt-4o"),
            ["OpenAI:BaseUrl"] = groq ? Preferences.Get("groq_base_url", "https://api.groq.com/openai/v1/")
                                      : Preferences.Get("openai_base_url", "https://api.openai.com/v1/"),
        }).Build();
        return new OpenAiService(config);
    }
}
