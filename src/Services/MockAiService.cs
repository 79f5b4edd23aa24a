/*
 * Implements IAiService with no backend. Each code and chat call returns a failed AiResponse whose
 * message asks the user to add a key in Settings, and the stream yields that same message once.
 * GetResponseAsync instead returns a fixed success string. Every result is an already completed
 * task, and no cancellation token is observed.
 */
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

/// <summary>Shown when no API key is configured.</summary>
public class MockAiService : IAiService
{
    /// <summary>
    /// This text is shared by every failure response and by the single streamed chunk.
    /// </summary>
    private const string NoKeyMsg =
        "⚠️ OpenAI API key not configured.\nGo to Settings to add your key.";

    public Task<AiResponse> ExplainCodeAsync(string code, CancellationToken ct, bool inArabic = false)
        => Task.FromResult(new AiResponse { Success = false, ErrorMessage = NoKeyMsg });

    public Task<AiResponse> FixErrorsAsync(string code, string error, CancellationToken ct)
        => Task.FromResult(new AiResponse { Success = false, ErrorMessage = NoKeyMsg });

    public Task<AiResponse> OptimizeCodeAsync(string code, CancellationToken ct)
        => Task.FromResult(new AiResponse { Success = false, ErrorMessage = NoKeyMsg });

    public Task<AiResponse> ChatAsync(List<ChatMessage> history, CancellationToken ct)
        => Task.FromResult(new AiResponse { Success = false, ErrorMessage = NoKeyMsg });

    public Task<AiResponse> CompleteCodeAsync(string code, int pos, CancellationToken ct)
        => Task.FromResult(new AiResponse { Success = false, ErrorMessage = NoKeyMsg });

    public async IAsyncEnumerable<string> StreamResponseAsync(AiRequest req,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The stream yields exactly one chunk and then ends.
        yield return NoKeyMsg;
        // This await completes immediately and produces nothing after the chunk.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the other members, this reports no error and ignores the prompt.
    /// </summary>
    public Task<string> GetResponseAsync(string prompt, CancellationToken cancellationToken = default)
        => Task.FromResult("This is a mock AI response.");
}
