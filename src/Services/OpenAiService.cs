/*
 * Sends Python-focused requests to an OpenAI-style chat completions endpoint and turns the replies
 * into AiResponse objects or a stream of text pieces. The explain, fix, optimize and complete
 * methods each build one user prompt and pass it to SendAsync. ChatAsync sends recent conversation
 * history instead, and every one of these paths ends in SendChatRequestAsync, which posts the
 * request and turns failures into an unsuccessful AiResponse. StreamResponseAsync reads
 * server-sent events line by line and yields each content delta, and an error status there throws
 * instead. One HttpClient carrying the bearer key serves every request until Dispose.
 */
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace PyStudio.Services;

public sealed class OpenAiService : IAiService, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _model;
    private readonly JsonSerializerOptions _jsonOpts;

    /// <summary>
    /// Sent as the first message of every request, ahead of any history or prompt.
    /// </summary>
    private const string SystemPrompt = """
        You are an expert Python programming assistant embedded in a code editor (PyStudio).
        You help developers write, debug, optimize, and understand Python code.
        Rules:
        - Be concise and precise
        - When providing code, wrap in ```python blocks
        - Explain reasoning briefly
        - Use type hints and modern Python practices
        - Flag security issues when spotted
        """;

    public OpenAiService(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        // A configured key wins over the saved preference, which an empty entry leaves in force; the
        // key is read once, so a later change in Settings needs a new instance.
        var apiKey = config["OpenAI:ApiKey"] is { Length: > 0 } configured ? configured : Preferences.Get("openai_api_key", "");
        // Without a key from either source, the service cannot be constructed at all.
        if (string.IsNullOrEmpty(apiKey))
            throw new InvalidOperationException("OpenAI API key not configured. Set it in Settings.");

        // The model and base URL fall back to defaults only when their configuration entries are
        // absent.
        _model = config["OpenAI:Model"] ?? "gpt-4o";

        // The relative path "chat/completions" is resolved against BaseAddress, so a configured
        // BaseUrl needs a trailing slash, as the default has, to keep its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(config["OpenAI:BaseUrl"] ?? "https://api.openai.com/v1/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
        _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");

        // The anonymous-type property names are already lower snake case, so the policy leaves
        // names such as max_tokens unchanged.
        _jsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = false
        };
    }

    /// <summary>
    /// inArabic swaps in a prompt written in Arabic; both versions embed the code in a python
    /// fence.
    /// </summary>
    public Task<AiResponse> ExplainCodeAsync(string code, CancellationToken ct, bool inArabic = false) =>
        SendAsync(inArabic
            ? $"اشرح كود البايثون التالي خطوة بخطوة باللغة العربية.\nما الهدف العام؟ ماذا يفعل كل جزء؟ هل توجد مشاكل محتملة؟\n\n```python\n{code}\n```"
            : $"Explain this Python code step by step.\nWhat does each part do? What's the overall purpose?\nNote any potential issues.\n\n```python\n{code}\n```", ct);

    public Task<AiResponse> FixErrorsAsync(string code, string error, CancellationToken ct) =>
        SendAsync($"""
            Fix the errors in this Python code.
            Provide the corrected version and explain what was wrong.

            Code:
            ```python
            {code}
            ```

            Error output:
            ```
            {error}
            ```
            """, ct);

    public Task<AiResponse> OptimizeCodeAsync(string code, CancellationToken ct) =>
        SendAsync($"""
            Optimize this Python code for better performance and readability.
            Consider: time/space complexity, Pythonic patterns, type hints, edge cases.
            Provide the optimized version with explanations.

            ```python
            {code}
            ```
            """, ct);

    public async Task<AiResponse> ChatAsync(List<ChatMessage> history, CancellationToken ct)
    {
        var messages = new List<object> { new { role = "system", content = SystemPrompt } };
        // With 25 messages in history, the oldest 5 are dropped. Any role other than User is sent
        // as "assistant".
        foreach (var m in history.TakeLast(20)) // keep last 20 messages for context
            messages.Add(new { role = m.Role == ChatRole.User ? "user" : "assistant", content = m.Content });

        return await SendChatRequestAsync(messages, ct);
    }

    public Task<AiResponse> CompleteCodeAsync(string code, int cursorPos, CancellationToken ct)
    {
        // cursorPos past the end is clamped, so for code "abc" and cursorPos 5 the text before the
        // cursor is "abc" and the text after it is "". A negative cursorPos throws here.
        var before = code[..Math.Min(cursorPos, code.Length)];
        var after = cursorPos < code.Length ? code[cursorPos..] : "";
        return SendAsync($"""
            Complete the Python code at the cursor position (|CURSOR|).
            Only provide the completion text, not the full code.
            Be brief - suggest the most likely next few lines.

            ```python
            {before}|CURSOR|{after}
            ```
            """, ct);
    }

    /// <summary>
    /// The body matches SendChatRequestAsync's settings but adds stream = true and carries only
    /// this request's prompt, with no history.
    /// </summary>
    public async IAsyncEnumerable<string> StreamResponseAsync(
        AiRequest request, 
        [EnumeratorCancellation] CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new
        {
            model = _model,
            stream = true,
            max_tokens = 2000,
            temperature = 0.3,
            messages = new[]
            {
                new { role = "system", content = SystemPrompt },
                new { role = "user", content = request.Prompt }
            }
        }, _jsonOpts);

        var httpReq = new HttpRequestMessage(HttpMethod.Post, "chat/completions")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        // ResponseHeadersRead returns once the headers arrive, so the body can be read while it is
        // still arriving.
        using var response = await Task.Run(() => _http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct), ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);

        // The loop stops at the end of the stream, on cancellation or at the "[DONE]" marker.
        while (!ct.IsCancellationRequested && await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Only "data: " lines carry payloads, and blank separators are skipped. For example,
            // 'data: {"choices":[{"delta":{"content":"Hi"}}]}' yields "Hi".
            if (!line.StartsWith("data: ")) continue;
            var data = line[6..];
            if (data == "[DONE]") break;

            string? text = null;
            try
            {
                using var doc = JsonDocument.Parse(data);
                var choices = doc.RootElement.GetProperty("choices");
                // Chunks with no choices are skipped. A delta without "content", such as a
                // role-only chunk, leaves text null, so nothing is yielded.
                if (choices.GetArrayLength() == 0) continue;
                var delta = choices[0].GetProperty("delta");
                if (delta.TryGetProperty("content", out var c))
                    text = c.GetString();
            }
            catch (JsonException)
            {
                // Malformed JSON lines are skipped rather than ending the stream, but a missing
                // "choices" or "delta" still throws. C# forbids yield inside a try with a catch,
                // which is why text is yielded after the block.
                continue;
            }

            if (!string.IsNullOrEmpty(text))
                yield return text;
        }
    }

    private Task<AiResponse> SendAsync(string prompt, CancellationToken ct)
    {
        var messages = new List<object>
        {
            new { role = "system", content = SystemPrompt },
            new { role = "user", content = prompt }
        };
        return SendChatRequestAsync(messages, ct);
    }

    private async Task<AiResponse> SendChatRequestAsync(List<object> messages, CancellationToken ct)
    {
        try
        {
            var body = new
            {
                model = _model,
                messages,
                max_tokens = 2000,
                temperature = 0.3
            };

            using var response = await Task.Run(() => _http.PostAsJsonAsync("chat/completions", body, _jsonOpts, ct), ct).ConfigureAwait(false);
            // For example, a 401 whose body holds an error message becomes "API Error 401: "
            // followed by that message.
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return new AiResponse { Success = false, ErrorMessage = $"API Error {(int)response.StatusCode}: {ParseApiError(errBody)}" };
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, default, ct).ConfigureAwait(false);

            // Only the first choice is read. A missing property throws and ends in the general
            // catch below.
            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";

            var tokens = 0;
            // Usage is optional, so TokensUsed stays 0 when the reply has none.
            if (doc.RootElement.TryGetProperty("usage", out var usage))
                tokens = usage.GetProperty("total_tokens").GetInt32();

            return new AiResponse
            {
                Success = true,
                Content = content,
                Code = ExtractPythonCode(content),
                TokensUsed = tokens
            };
        }
        catch (TaskCanceledException)
        {
            // Both cancellation through ct and the 60-second client timeout raise
            // TaskCanceledException, so both report "Request cancelled".
            return new AiResponse { Success = false, ErrorMessage = "Request cancelled" };
        }
        catch (HttpRequestException ex)
        {
            return new AiResponse { Success = false, ErrorMessage = $"Network error: {ex.Message}" };
        }
        catch (Exception ex)
        {
            return new AiResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Returns the first python-fenced block, trimmed, or null when there is none, such as when the
    /// reply has only an unlabelled ``` block. Singleline lets the lazy group span lines, and it
    /// stops at the first closing fence.
    /// </summary>
    private static string? ExtractPythonCode(string content)
    {
        var match = System.Text.RegularExpressions.Regex.Match(
            content, @"```python\s*\n?(.*?)\s*```",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// Prefers error.message from a JSON error body. Otherwise, including when the body is not
    /// JSON, returns the raw body cut to 200 characters plus "...".
    /// </summary>
    private static string ParseApiError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.TryGetProperty("message", out var msg))
                return msg.GetString() ?? body;
        }
        catch { }
        return body.Length > 200 ? body[..200] + "..." : body;
    }

    public void Dispose() => _http.Dispose();
}
