/*
 * Drives ChatViewModel and SettingsViewModel, resolved from TestHost, through sends to
 * TestHost.Backend, a quick key save and a stop of an answer that never comes. The tests write AI
 * preferences into a store shared by every test. The constructor therefore snapshots the listed
 * keys, then points both providers' base URLs at the backend. Dispose writes each snapshot back,
 * or removes the key if it was absent.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PyStudio.Models;
using PyStudio.ViewModels;
using PyStudio.Views;

namespace PyStudio.Tests;

/// <summary>The Chat and Settings tabs' view models as MauiProgram makes them, chatting with the backend stand-in.</summary>
public sealed class ChatTests : IDisposable
{
    private static readonly string[] Keys =
        ["ai_provider", "groq_api_key", "groq_model", "openai_api_key", "openai_model", "groq_base_url", "openai_base_url"];

    /// <summary>
    /// A null value marks a key that was absent, so Dispose removes it instead of saving an empty
    /// string.
    /// </summary>
    private readonly Dictionary<string, string?> _saved;

    public ChatTests()
    {
        _ = TestHost.App;
        _saved = Keys.ToDictionary(k => k, k => Preferences.ContainsKey(k) ? Preferences.Get(k, "") : null);
        PointAiAt(TestHost.Backend.BaseUrl);
    }

    public void Dispose()
    {
        foreach (var (key, value) in _saved)
            if (value is null) Preferences.Remove(key);
            else Preferences.Set(key, value);
    }

    private static void PointAiAt(string baseUrl)
    {
        Preferences.Set("groq_base_url", baseUrl + "/v1/");
        Preferences.Set("openai_base_url", baseUrl + "/v1/");
    }

    /// <summary>
    /// Once the send completes, the last message is the assistant's answer, added after the user's
    /// message.
    /// </summary>
    private static async Task<ChatMessage> SendAsync(ChatViewModel chat, string text)
    {
        chat.MessageText = text;
        await chat.SendMessageDirectAsync();
        return chat.Messages[^1];
    }

    [Fact]
    public async Task SavedSettingsOfTheChosenProviderReachTheRequest()
    {
        var settings = TestHost.Resolve<SettingsViewModel>();
        settings.SelectedProvider = "Groq";
        // The key has spaces around it, yet the request and the reloaded settings both show
        // gsk-test, so saving stores it trimmed.
        settings.GroqApiKey = " gsk-test ";
        settings.SelectedGroqModel = settings.AvailableGroqModels[1];
        settings.ApiKey = "sk-test";
        settings.SelectedModel = settings.AvailableModels[1];
        settings.SaveSettingsCommand.Execute(null);

        var chat = TestHost.Resolve<ChatViewModel>();
        Assert.True(chat.HasApiKey);
        var answer = await SendAsync(chat, "What is a tuple?");
        // The backend echoes the model it received in brackets, so this checks that the Groq model
        // at index 1 reached the request.
        Assert.Equal($"[{settings.AvailableGroqModels[1]}] You said: What is a tuple?", answer.Content);
        Assert.Equal(("gsk-test", settings.AvailableGroqModels[1]), (TestHost.Backend.LastChatKey, TestHost.Backend.LastChatModel));
        Assert.False(answer.IsLoading);
        Assert.False(chat.IsStreaming);
        Assert.Equal("", chat.MessageText);

        // After switching provider and saving, the next send uses the OpenAI key and model saved
        // earlier, and the chat keeps the first exchange.
        settings.SelectedProvider = "OpenAI";
        settings.SaveSettingsCommand.Execute(null);
        answer = await SendAsync(chat, "And a set?");
        Assert.Equal(("sk-test", settings.AvailableModels[1]), (TestHost.Backend.LastChatKey, TestHost.Backend.LastChatModel));
        Assert.Equal([ChatRole.User, ChatRole.Assistant, ChatRole.User, ChatRole.Assistant], chat.Messages.Select(m => m.Role));

        // A new Settings tab starts from what was saved.
        var reloaded = TestHost.Resolve<SettingsViewModel>();
        Assert.Equal(("OpenAI", "gsk-test", settings.AvailableGroqModels[1], "sk-test", settings.AvailableModels[1]),
            (reloaded.SelectedProvider, reloaded.GroqApiKey, reloaded.SelectedGroqModel, reloaded.ApiKey, reloaded.SelectedModel));

        // A provider picked on the Settings page but not saved is the one Save stores after the page is
        // left and shown again.
        var page = TestHost.Resolve<SettingsPage>();
        await Shell.Current.Navigation.PushAsync(page);
        // The first Picker in the page's visual tree is taken as the provider picker.
        var providerPicker = page.GetVisualTreeDescendants().OfType<Picker>().First();
        providerPicker.SelectedIndex = settings.AvailableProviders.IndexOf("Groq");
        // Pushing another page and popping it makes the Settings page disappear and appear again,
        // between the unsaved pick and the click on Save.
        await Shell.Current.Navigation.PushAsync(new ContentPage());
        await Shell.Current.Navigation.PopAsync();
        ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().Single()).SendClicked();
        Assert.Equal(("Groq", "Groq"), (providerPicker.SelectedItem, Preferences.Get("ai_provider", "")));
        await Shell.Current.Navigation.PopAsync();
    }

    [Fact]
    public async Task WithoutAKeyTheMockAnswersUntilAQuickKeyIsSaved()
    {
        Preferences.Set("ai_provider", "Groq");
        Preferences.Remove("groq_api_key");
        var chat = TestHost.Resolve<ChatViewModel>();
        Assert.False(chat.HasApiKey);

        // A message of only spaces adds nothing to the chat.
        chat.MessageText = "   ";
        await chat.SendMessageDirectAsync();
        Assert.Empty(chat.Messages);

        var answer = await SendAsync(chat, "Hello");
        // Without a key no request is made; the answer is produced locally and names the missing
        // key.
        Assert.Contains("API key not configured", answer.Content);

        // A blank quick key is not stored, so HasApiKey stays false.
        chat.SaveQuickApiKeyCommand.Execute(" ");
        Assert.False(chat.HasApiKey);
        chat.SaveQuickApiKeyCommand.Execute("gsk-quick");
        Assert.True(chat.HasApiKey);
        Assert.Equal("gsk-quick", Preferences.Get("groq_api_key", ""));

        chat.ClearChatCommand.Execute(null);
        Assert.Empty(chat.Messages);
        answer = await SendAsync(chat, "Hello again");
        // EndsWith, because the backend puts the model in brackets before the echoed text.
        Assert.EndsWith("You said: Hello again", answer.Content);
        Assert.Equal("gsk-quick", TestHost.Backend.LastChatKey);
    }

    [Fact]
    public async Task StopEndsAPendingAnswer()
    {
        // A server that takes the connection and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // Port 0 lets the system pick a free port. Both providers point at it, and since
            // nothing reads or answers the connection, the request stays pending.
            PointAiAt($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
            Preferences.Set("ai_provider", "OpenAI");
            Preferences.Set("openai_api_key", "sk-test");
            var chat = TestHost.Resolve<ChatViewModel>();

            chat.MessageText = "Explain recursion";
            // The send is not awaited, so StopGeneration can end it while it is still running.
            // IsStreaming and the loading placeholder are already set when the task comes back.
            var sending = chat.SendMessageDirectAsync();
            Assert.True(chat.IsStreaming);
            Assert.True(chat.Messages[^1].IsLoading);
            // After 200 ms the send still hasn't finished, showing it waits on the server rather
            // than failing at once.
            await Task.Delay(200);
            Assert.False(sending.IsCompleted);

            chat.StopGeneration();
            // WaitAsync caps the wait at 10 seconds, so a stop that doesn't end the request fails
            // the test instead of hanging it.
            await sending.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("⏹ Stopped.", chat.Messages[^1].Content);
            Assert.False(chat.Messages[^1].IsLoading);
            Assert.False(chat.IsStreaming);
        }
        finally
        {
            silent.Stop();
        }
    }
}
