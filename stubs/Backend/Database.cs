// Stand-in (for tests and local runs) for the Firebase Realtime Database REST API:
// any path ending in ".json", guarded by ?auth=<idToken>, backed by an in-memory JSON tree.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

internal static class DatabaseEndpoints
{
    public static void Map(WebApplication app, BackendState state) =>
        app.Map("/{**path}", (HttpContext ctx, string? path) => HandleAsync(ctx, path ?? "", state));

    private static async Task<IResult> HandleAsync(HttpContext ctx, string path, BackendState state)
    {
        if (!path.EndsWith(".json", StringComparison.Ordinal)) return Results.NotFound();
        var segments = JsonStore.Split(path[..^".json".Length]);
        if (!state.Tokens.IsValid(ctx.Request.Query["auth"]))
            return Http.Json(new JsonObject { ["error"] = "Permission denied" }, 401);

        var db = state.Db;
        var method = ctx.Request.Method;
        if (HttpMethods.IsGet(method)) return Http.Json(db.Get(segments));
        if (HttpMethods.IsDelete(method))
        {
            db.Set(segments, null);
            return Http.Json(null);
        }
        if (!HttpMethods.IsPut(method) && !HttpMethods.IsPost(method) && !HttpMethods.IsPatch(method))
            return Http.Json(new JsonObject { ["error"] = "Method not allowed" }, 405);

        JsonNode? body;
        try { body = await Http.ReadJsonAsync(ctx.Request); }
        catch (JsonException)
        {
            return Http.Json(new JsonObject { ["error"] = "Invalid data; couldn't parse JSON object, array, or value." }, 400);
        }
        body = JsonStore.ResolveServerValues(body, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        if (HttpMethods.IsPut(method)) return Http.Json(db.Set(segments, body));
        if (HttpMethods.IsPost(method)) return Http.Json(new JsonObject { ["name"] = db.Push(segments, body) });
        if (body is not JsonObject changes)
            return Http.Json(new JsonObject { ["error"] = "Invalid data; couldn't parse JSON object." }, 400);
        db.Update(segments, changes);
        return Http.Json(changes);
    }
}

/// <summary>The in-memory database tree. Every value going in or out is deep-cloned.</summary>
internal sealed class JsonStore
{
    private const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
    private readonly object _gate = new();
    private JsonNode? _root;
    private long _lastPushTime;
    private long _pushCounter = Random.Shared.NextInt64(1L << 40);

    public static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    public JsonNode? Get(string[] path)
    {
        lock (_gate)
        {
            var node = _root;
            foreach (var key in path)
            {
                node = node switch
                {
                    JsonObject o => o.TryGetPropertyValue(key, out var child) ? child : null,
                    JsonArray a when IsIndex(key, out var i) && i < a.Count => a[i],
                    _ => null,
                };
            }
            return node?.DeepClone();
        }
    }

    /// <summary>Replaces the node at path (null deletes it); returns the value as stored.</summary>
    public JsonNode? Set(string[] path, JsonNode? value)
    {
        value = Prune(value);
        lock (_gate)
        {
            _root = SetIn(_root, path, 0, value?.DeepClone());
            return value;
        }
    }

    /// <summary>Merges the children of changes into the node at path (keys may be paths themselves).</summary>
    public void Update(string[] path, JsonObject changes)
    {
        lock (_gate)
        {
            foreach (var (key, child) in changes) Set([.. path, .. Split(key)], child);
        }
    }

    /// <summary>Stores value under a new push id below path; returns the id.</summary>
    public string Push(string[] path, JsonNode? value)
    {
        lock (_gate)
        {
            // 8 chars of millisecond time + 12 chars of an ever-increasing counter: unique, sorted by creation.
            var time = _lastPushTime = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _lastPushTime);
            var counter = ++_pushCounter;
            var id = new char[20];
            for (var i = 7; i >= 0; i--, time /= 64) id[i] = PushChars[(int)(time % 64)];
            for (var i = 19; i >= 8; i--, counter /= 64) id[i] = PushChars[(int)(counter % 64)];
            var name = new string(id);
            Set([.. path, name], value);
            return name;
        }
    }

    /// <summary>A copy of node with every {".sv":"timestamp"} replaced by now (Unix milliseconds).</summary>
    public static JsonNode? ResolveServerValues(JsonNode? node, long now) => node switch
    {
        JsonObject { Count: 1 } sv when Http.Str(sv[".sv"]) == "timestamp" => JsonValue.Create(now),
        JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, ResolveServerValues(p.Value, now)))),
        JsonArray arr => new JsonArray(arr.Select(n => ResolveServerValues(n, now)).ToArray()),
        _ => node?.DeepClone(),
    };

    /// <summary>A copy of node without null members and empty objects/arrays; null if nothing is left.</summary>
    private static JsonNode? Prune(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                var kept = new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, Prune(p.Value))).Where(p => p.Value is not null));
                return kept.Count == 0 ? null : kept;
            case JsonArray arr:
                var items = arr.Select(Prune).ToList();
                while (items.Count > 0 && items[^1] is null) items.RemoveAt(items.Count - 1);
                return items.Count == 0 ? null : new JsonArray(items.ToArray());
            default:
                return node?.DeepClone();
        }
    }

    /// <summary>Writes value at path[i..] below node; returns what replaces node (null once it is empty).</summary>
    private static JsonNode? SetIn(JsonNode? node, string[] path, int i, JsonNode? value)
    {
        if (i == path.Length) return value;
        var key = path[i];
        if (node is JsonArray arr && IsIndex(key, out var index))
        {
            if (value is null && index >= arr.Count) return arr;
            while (arr.Count <= index) arr.Add(null);
            var old = arr[index];
            arr[index] = null; // detach before re-attaching
            arr[index] = SetIn(old, path, i + 1, value);
            while (arr.Count > 0 && arr[arr.Count - 1] is null) arr.RemoveAt(arr.Count - 1);
            return arr.Count == 0 ? null : arr;
        }

        var obj = node as JsonObject ?? ToObject(node);
        obj.TryGetPropertyValue(key, out var current);
        obj[key] = null; // detach, keeping the member's position
        var updated = SetIn(current, path, i + 1, value);
        if (updated is null) obj.Remove(key);
        else obj[key] = updated;
        return obj.Count == 0 ? null : obj;
    }

    // An array written to with a non-index key turns into an object keyed "0", "1", ... (as Firebase does).
    private static JsonObject ToObject(JsonNode? node)
    {
        var obj = new JsonObject();
        if (node is JsonArray arr)
            for (var i = 0; i < arr.Count; i++)
                if (arr[i] is { } item) obj[i.ToString(CultureInfo.InvariantCulture)] = item.DeepClone();
        return obj;
    }

    private static bool IsIndex(string key, out int index) =>
        int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out index);
}
