using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PyStudio.ViewModels;

/// <summary>The AI provider, its keys and models, kept in Preferences (read by MauiProgram.CreateAiService).</summary>
public partial class SettingsViewModel : BaseViewModel
{
    public List<string> AvailableProviders { get; } = new() { "Groq", "OpenAI" };
    public List<string> AvailableGroqModels { get; } = new()
    {
        "llama-3.3-70b-versatile", "llama-3.1-8b-instant", "openai/gpt-oss-120b", "openai/gpt-oss-20b"
    };
    public List<string> AvailableModels { get; } = new() { "gpt-4o", "gpt-4o-mini", "gpt-4.1", "gpt-4.1-mini" };

    [ObservableProperty] private string _selectedProvider = "Groq";
    [ObservableProperty] private string _groqApiKey = "";
    [ObservableProperty] private string _selectedGroqModel = "";
    [ObservableProperty] private string _apiKey = "";
    [ObservableProperty] private string _selectedModel = "";

    public SettingsViewModel()
    {
        Title = "Settings";
        // Loaded at once: SettingsPage builds its pickers from these values in its constructor.
        SelectedProvider = Preferences.Get("ai_provider", AvailableProviders[0]);
        SelectedGroqModel = Preferences.Get("groq_model", AvailableGroqModels[0]);
        SelectedModel = Preferences.Get("openai_model", AvailableModels[0]);
        LoadAsync();
    }

    /// <summary>
    /// Reloads the saved keys (a key saved from the chat page shows here); the provider and model
    /// choices stay as the page's pickers show them.
    /// </summary>
    public Task LoadAsync()
    {
        GroqApiKey = Preferences.Get("groq_api_key", "");
        ApiKey = Preferences.Get("openai_api_key", "");
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        Preferences.Set("ai_provider", SelectedProvider);
        Preferences.Set("groq_api_key", GroqApiKey.Trim());
        Preferences.Set("groq_model", SelectedGroqModel);
        Preferences.Set("openai_api_key", ApiKey.Trim());
        Preferences.Set("openai_model", SelectedModel);
        StatusMessage = "Settings saved.";
    }
}
