// Stand-in for the MAUI platform layer on Linux, where MAUI has no platform of its own: a dispatcher
// that runs work on the calling thread, and plain implementations of the Essentials services the app
// uses (preferences and secure storage in JSON files, app folders under a data folder, package files
// from the app's output folder, an in-memory clipboard, a file picker that returns the path its
// caller last gave it), and dialogs that answer what their caller last gave them. Nothing is drawn.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace MauiHost;

public static class HeadlessPlatform
{
    /// <summary>The path the next file pick returns; null means the user cancels.</summary>
    public static string? PickedFile { get; set; }

    public static void Init(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        DispatcherProvider.SetCurrent(new HeadlessDispatcherProvider());
        SetInternal(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataDir, "preferences.json")));
        SetInternal(typeof(SecureStorage), "SetDefault", new JsonSecureStorage(Path.Combine(dataDir, "secure_storage.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new HeadlessFileSystem(dataDir));
        SetInternal(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        SetInternal(typeof(FilePicker), "SetDefault", new GivenPathFilePicker());
        SetInternal(typeof(MainThread), "SetCustomImplementation", () => true, (Action<Action>)(action => action()));
    }

    /// <summary>Points every outside service of the app (database, sign-in, AI) at baseUrl.</summary>
    public static void PointAt(string baseUrl)
    {
        Preferences.Set("pyexam_db_url", baseUrl);
        Preferences.Set("pyexam_auth_url", baseUrl + "/v1");
        Preferences.Set("pyexam_token_url", baseUrl + "/v1");
        Preferences.Set("groq_base_url", baseUrl + "/v1/");
        Preferences.Set("openai_base_url", baseUrl + "/v1/");
    }

    /// <summary>
    /// Does the host's part of a start: resolves the app from its services, as MAUI does, and
    /// lets it create its window.
    /// </summary>
    public static Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.Hosting.MauiApp mauiApp)
    {
        var app = mauiApp.Services.GetRequiredService<Microsoft.Maui.IApplication>();
        var context = new Microsoft.Maui.MauiContext(mauiApp.Services);
        var window = (Microsoft.Maui.Controls.Window)app.CreateWindow(new Microsoft.Maui.ActivationState(context));
        AnswerDialogs(window);
        return window;
    }

    /// <summary>What the next alert with an accept button answers (false: its cancel button).</summary>
    public static bool AlertAnswer { get; set; }

    /// <summary>The text the next prompt returns; null means the user cancels.</summary>
    public static string? PromptAnswer { get; set; }

    /// <summary>The button the next action sheet returns; null means the user cancels.</summary>
    public static string? ActionSheetAnswer { get; set; }

    /// <summary>The title and message of the last alert, prompt or action sheet shown.</summary>
    public static string? LastDialog { get; private set; }

    /// <summary>
    /// The platform's part of DisplayAlert, DisplayPromptAsync and DisplayActionSheet: the window's
    /// alert manager gets handlers that answer with the values above, and the root page is marked as
    /// shown on the platform, so its requests are handed on instead of waiting for a handler.
    /// </summary>
    private static void AnswerDialogs(Microsoft.Maui.Controls.Window window)
    {
        var controls = typeof(Microsoft.Maui.Controls.Page).Assembly;
        var subscriptionType = controls.GetType("Microsoft.Maui.Controls.Platform.IAlertManagerSubscription")!;
        Func<Page, AlertArguments, Task<bool>> alert = (_, a) =>
        {
            LastDialog = $"{a.Title}: {a.Message}";
            return Task.FromResult(a.Accept is not null && AlertAnswer);
        };
        Func<Page, ActionSheetArguments, Task<string?>> actionSheet = (_, a) =>
        {
            LastDialog = a.Title;
            return Task.FromResult(ActionSheetAnswer ?? a.Cancel);
        };
        Func<Page, PromptArguments, Task<string?>> prompt = (_, a) =>
        {
            LastDialog = $"{a.Title}: {a.Message}";
            return Task.FromResult(PromptAnswer);
        };
        var noFallback = Expression.Lambda(typeof(Func<>).MakeGenericType(subscriptionType), Expression.Constant(null, subscriptionType)).Compile();
        var subscription = Activator.CreateInstance(controls.GetType("Microsoft.Maui.Controls.Platform.DelegateAlertSubscription")!,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [alert, actionSheet, prompt, noFallback], null);
        var alertManager = typeof(Microsoft.Maui.Controls.Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
        alertManager.GetType().GetField("_subscription", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(alertManager, subscription);
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.SetValue(window.Page, true);
    }

    private static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    private sealed class HeadlessDispatcherProvider : IDispatcherProvider
    {
        private readonly HeadlessDispatcher _dispatcher = new();
        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    private sealed class HeadlessDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => action());
            return true;
        }

        public IDispatcherTimer CreateTimer() => new HeadlessTimer();
    }

    private sealed class HeadlessTimer : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>A JSON file of named sections, each a map of keys to values.</summary>
    private class JsonStore(string path)
    {
        private readonly JsonObject _root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new();

        protected JsonObject Section(string? name)
        {
            name ??= "";
            if (_root[name] is not JsonObject section)
                _root[name] = section = new JsonObject();
            return section;
        }

        protected void Save() => File.WriteAllText(path, _root.ToJsonString());
    }

    private sealed class JsonPreferences(string path) : JsonStore(path), IPreferences
    {
        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (this) return Section(sharedName).ContainsKey(key);
        }

        public void Remove(string key, string? sharedName = null)
        {
            lock (this) { Section(sharedName).Remove(key); Save(); }
        }

        public void Clear(string? sharedName = null)
        {
            lock (this) { Section(sharedName).Clear(); Save(); }
        }

        public void Set<T>(string key, T value, string? sharedName = null)
        {
            lock (this)
            {
                Section(sharedName)[key] = value is null ? null : JsonSerializer.SerializeToNode(value);
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (this)
                return Section(sharedName)[key] is { } node ? node.Deserialize<T>()! : defaultValue;
        }
    }

    private sealed class JsonSecureStorage(string path) : JsonStore(path), ISecureStorage
    {
        public Task<string?> GetAsync(string key)
        {
            lock (this) return Task.FromResult(Section(null)[key]?.GetValue<string>());
        }

        public Task SetAsync(string key, string value)
        {
            lock (this) { Section(null)[key] = value; Save(); }
            return Task.CompletedTask;
        }

        public bool Remove(string key)
        {
            lock (this) { var removed = Section(null).Remove(key); Save(); return removed; }
        }

        public void RemoveAll()
        {
            lock (this) { Section(null).Clear(); Save(); }
        }
    }

    private sealed class HeadlessFileSystem(string dataDir) : IFileSystem
    {
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "appdata")).FullName;

        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    private sealed class MemoryClipboard : IClipboard
    {
        private string? _text;
        public bool HasText => !string.IsNullOrEmpty(_text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;

        public Task SetTextAsync(string? text)
        {
            _text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public Task<string?> GetTextAsync() => Task.FromResult(_text);
    }

    private sealed class GivenPathFilePicker : IFilePicker
    {
        public Task<FileResult?> PickAsync(PickOptions? options = null) =>
            Task.FromResult(PickedFile is null ? null : new FileResult(PickedFile));

        public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
            Task.FromResult<IEnumerable<FileResult>?>(PickedFile is null ? [] : [new FileResult(PickedFile)]);
    }
}
