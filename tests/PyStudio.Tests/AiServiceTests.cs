/*
 * Checks OpenAiService against TestHost.Backend. Each test builds an in-memory configuration whose
 * base URL points at that backend, calls the service through IAiService and reads back the key and
 * model the backend recorded for the last request. The first test covers a plain chat, a code
 * explanation and a streamed answer. The second covers where the key comes from when the
 * configuration gives none.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Storage;
using PyStudio.Models;
using PyStudio.Services;
using PyStudio.Services.Interfaces;

namespace PyStudio.Tests;

public class AiServiceTests
{
    public AiServiceTests() => _ = TestHost.Backend;

    /// <summary>
    /// The key may be null or empty. The second test expects both to be refused when no key is
    /// saved in preferences.
    /// </summary>
    private static IConfiguration Config(string? key) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OpenAI:ApiKey"] = key,
            ["OpenAI:Model"] = "stand-in-model",
            ["OpenAI:BaseUrl"] = TestHost.Backend.BaseUrl + "/v1/",
        })
        .Build();

    [Fact]
    public async Task ChatExplainAndStreamAnswerFromTheServer()
    {
        using var service = new OpenAiService(Config("sk-test"));
        IAiService ai = service;

        var chat = await ai.ChatAsync([new ChatMessage { Role = ChatRole.User, Content = "What is a list?" }]);
        Assert.True(chat.Success, chat.ErrorMessage);
        Assert.Contains("What is a list?", chat.Content);
        Assert.Equal(("sk-test", "stand-in-model"), (TestHost.Backend.LastChatKey, TestHost.Backend.LastChatModel));

        var explain = await ai.ExplainCodeAsync("print(sum([1, 2]))", inArabic: true);
        Assert.True(explain.Success);
        Assert.Contains("print(sum([1, 2]))", explain.Content);
        Assert.Contains("```python", explain.Content);
        Assert.Equal("print(sum([1, 2]))", explain.Code);

        var pieces = new List<string>();
        await foreach (var piece in ai.StreamResponseAsync(new AiRequest { Prompt = "Write tests for add()" }))
            pieces.Add(piece);
        // The backend sends one event per word of its reply, so more than one piece shows the
        // answer arrived streamed rather than whole.
        Assert.True(pieces.Count > 1);
        Assert.Contains("Write tests for add()", string.Concat(pieces));
    }

    [Fact]
    public async Task AnEmptyConfiguredKeyFallsBackToTheSavedOneAndWithoutEitherTheServiceIsRefused()
    {
        // Removing any saved key first makes both refusals depend only on the configuration. The
        // finally block removes the key again so later tests don't see it.
        Preferences.Remove("openai_api_key");
        Assert.Throws<InvalidOperationException>(() => new OpenAiService(Config(null)));
        Assert.Throws<InvalidOperationException>(() => new OpenAiService(Config("")));

        Preferences.Set("openai_api_key", "sk-saved");
        try
        {
            using var service = new OpenAiService(Config(""));
            Assert.True((await ((IAiService)service).ChatAsync([new ChatMessage { Role = ChatRole.User, Content = "hi" }])).Success);
            Assert.Equal("sk-saved", TestHost.Backend.LastChatKey);
        }
        finally { Preferences.Remove("openai_api_key"); }
    }
}
