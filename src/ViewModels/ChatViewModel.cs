/*
 * Drives the chat tab. SendMessageDirectAsync appends the user's message and an assistant bubble
 * in its loading state. It then sends the history to an AI service resolved in a new scope and
 * fills the bubble when the answer returns. Only one request runs at a time, and _cts holds its
 * token source so StopGeneration can cancel it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.ViewModels;

/// <summary>The AI chat: each answer comes from an IAiService made anew from the saved settings.</summary>
public partial class ChatViewModel : BaseViewModel
{
    public ObservableCollection<ChatMessage> Messages { get; } = new();

    [ObservableProperty] private string _messageText = "";
    [ObservableProperty] private bool _isStreaming;
    [ObservableProperty] private bool _hasApiKey;

    private readonly IServiceProvider _services;
    private CancellationTokenSource? _cts;

    public ChatViewModel(IServiceProvider services)
    {
        _services = services;
        Title = "AI Chat";
        RefreshApiKeyStatus();
    }

    /// <summary>The Preferences key holding the chosen provider's API key.</summary>
    private static string KeyName => Preferences.Get("ai_provider", "Groq") == "Groq" ? "groq_api_key" : "openai_api_key";

    /// <summary>
    /// The flag reflects Preferences only as of the last call to this method, such as the one in
    /// the constructor or after a quick save.
    /// </summary>
    public void RefreshApiKeyStatus() => HasApiKey = !string.IsNullOrWhiteSpace(Preferences.Get(KeyName, ""));

    public async Task SendMessageDirectAsync()
    {
        var text = MessageText.Trim();
        // IsStreaming blocks a second send while an answer is still pending.
        if (text.Length == 0 || IsStreaming) return;
        MessageText = "";

        Messages.Add(new ChatMessage { Role = ChatRole.User, Content = text });
        // The snapshot is taken before the empty assistant bubble is added, so the history sent
        // ends with the user's message.
        var history = Messages.ToList();
        var answer = new ChatMessage { Role = ChatRole.Assistant, IsLoading = true };
        Messages.Add(answer);

        // _cts is set to null in finally, before the using disposes the source at the end of the
        // method.
        using var cts = _cts = new CancellationTokenSource();
        IsStreaming = true;
        try
        {
            // A scope per request: the service is built from the settings saved now and disposed after.
            using var scope = _services.CreateScope();
            var response = await scope.ServiceProvider.GetRequiredService<IAiService>().ChatAsync(history, cts.Token);
            // A cancelled request shows the stopped text whatever the service returned; a failed
            // one shows its error message, or nothing when there is none.
            answer.Content = cts.IsCancellationRequested ? "⏹ Stopped."
                : response.Success ? response.Content : response.ErrorMessage ?? "";
        }
        finally
        {
            answer.IsLoading = false;
            _cts = null;
            IsStreaming = false;
        }
    }

    public void StopGeneration() => _cts?.Cancel();

    [RelayCommand]
    private void ClearChat() => Messages.Clear();

    [RelayCommand]
    private void SaveQuickApiKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusMessage = "Paste an API key first.";
            return;
        }
        // The key is stored under the current provider's name, so the next request through the AI
        // factory picks it up.
        Preferences.Set(KeyName, key.Trim());
        StatusMessage = "API key saved.";
        RefreshApiKeyStatus();
    }
}
