// Stand-in (for tests and local runs) for an OpenAI-style chat completions API: POST /v1/chat/completions.
// It cannot think: the reply is built from the request ("[model] You said: <last user message>").
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Backend;

/// <summary>
/// Accepts any non-empty bearer key, unlike the OpenAI API, which refuses unknown keys with 401. It
/// stores the key and model in the shared state before the body is checked, so tests can read what
/// a rejected request carried too.
/// </summary>
internal static class ChatEndpoints
{
    public static void Map(WebApplication app, BackendState state) =>
        app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
            if (key.Length == 0) return Error(401, "Missing API key");

            JsonObject? body = null;
            try { body = await Http.ReadJsonAsync(ctx.Request) as JsonObject; }
            catch (JsonException) { }
            var model = Http.Str(body?["model"]);
            state.LastChatKey = key;
            state.LastChatModel = model;
            if (body is null) return Error(400, "We could not parse the JSON body of your request.");
            if (string.IsNullOrEmpty(model)) return Error(400, "you must provide a model parameter");
            if (body["messages"] is not JsonArray messages) return Error(400, "'messages' is a required property");

            var lastUser = messages.OfType<JsonObject>().LastOrDefault(m => Http.Str(m["role"]) == "user");
            var reply = $"[{model}] You said: {Text(lastUser?["content"])}";
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            if (body["stream"] is JsonValue stream && stream.TryGetValue<bool>(out var streaming) && streaming)
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-cache";
                // Each piece is a word plus its trailing whitespace, so the pieces concatenate back to the reply.
                foreach (var piece in Regex.Split(reply, @"(?<=\s)(?=\S)"))
                {
                    var chunk = new JsonObject
                    {
                        ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                        ["choices"] = new JsonArray(new JsonObject
                        {
                            ["index"] = 0, ["delta"] = new JsonObject { ["content"] = piece }, ["finish_reason"] = null,
                        }),
                    };
                    await ctx.Response.WriteAsync($"data: {chunk.ToJsonString(Http.Options)}\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
                await ctx.Response.WriteAsync("data: [DONE]\n\n");
                await ctx.Response.Body.FlushAsync();
                return Results.Empty;
            }

            // Usage counts whitespace-separated words, unlike the real API, which counts tokenizer
            // tokens.
            var promptTokens = messages.OfType<JsonObject>().Sum(m => Words(Text(m["content"])));
            var completionTokens = Words(reply);
            return Http.Json(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = new JsonObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens,
                },
            });
        });

    // "content" is a string or an array of parts like {"type":"text","text":"..."}.
    private static string Text(JsonNode? content) => content switch
    {
        JsonArray parts => string.Join("\n", parts.OfType<JsonObject>().Select(p => Http.Str(p["text"])).OfType<string>()),
        _ => Http.Str(content) ?? "",
    };

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static IResult Error(int status, string message) => Http.Json(new JsonObject
    {
        ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" },
    }, status);
}
