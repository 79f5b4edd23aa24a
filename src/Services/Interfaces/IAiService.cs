/*
 * Contract for AI help with code. Five calls each return one finished AiResponse, while
 * StreamResponseAsync yields string pieces from one AiRequest as an async sequence. Every call
 * takes a cancellation token that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PyStudio.Models;

namespace PyStudio.Services.Interfaces
{
    public interface IAiService
    {
        Task<AiResponse> ExplainCodeAsync(string code, CancellationToken ct = default, bool inArabic = false);
        Task<AiResponse> FixErrorsAsync(string code, string error, CancellationToken ct = default);
        Task<AiResponse> OptimizeCodeAsync(string code, CancellationToken ct = default);
        Task<AiResponse> ChatAsync(List<ChatMessage> history, CancellationToken ct = default);
        Task<AiResponse> CompleteCodeAsync(string code, int cursorPos, CancellationToken ct = default);
        IAsyncEnumerable<string> StreamResponseAsync(AiRequest request, CancellationToken ct = default);
    }
}
