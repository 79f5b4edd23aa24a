/*
 * Backs the editor tab. It holds the current CodeFile and the text bound to the editor, and ties
 * together the file service, the Python executor, the theme service and the per-request AI
 * services. A normal run first asks for input lines when the code contains input() calls, then
 * runs to completion. A console run keeps an InteractiveSession whose events append to Output.
 * Starting either kind of run ends the previous session, and Append drops text from any session
 * that is no longer _session. The error of the last failed run feeds the fix-errors action.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services;
using PyStudio.Services.Interfaces;
using PyStudio.Views;

namespace PyStudio.ViewModels;

/// <summary>The editor tab: the code, its file, running it (whole or in a console), AI help and the theme.</summary>
public partial class EditorViewModel : BaseViewModel
{
    private readonly IPythonExecutor _python;
    private readonly IFileService _files;
    private readonly IThemeService _theme;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Guards Output and the current-session check, since session events can come from threads
    /// other than the UI thread.
    /// </summary>
    private readonly object _outputLock = new();

    /// <summary>The document being edited; a new one is main.py without a path.</summary>
    private CodeFile _file = new();
    /// <summary>Cancels the current run; a console session's token kills its process.</summary>
    private CancellationTokenSource? _cts;
    private InteractiveSession? _session;

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private int _cursorPosition;
    [ObservableProperty] private string _fileName = "main.py";
    [ObservableProperty] private string _pythonStatus = "";
    [ObservableProperty] private string _output = "";
    [ObservableProperty] private string _consoleInput = "";
    [ObservableProperty] private bool _isConsoleRunning;
    [ObservableProperty] private bool _explainInArabic;
    [ObservableProperty] private string _aiAnswer = "";

    /// <summary>The error text of the last failed run, sent by FixErrors.</summary>
    public string LastError { get; private set; } = "";

    public EditorViewModel(IPythonExecutor python, IFileService files, IThemeService theme, IServiceProvider services)
    {
        _python = python;
        _files = files;
        _theme = theme;
        _services = services;
        Title = "Editor";
        // Fire-and-forget: the status fills in whenever the check completes.
        _ = CheckPythonAsync();
    }

    private async Task CheckPythonAsync()
    {
        // The availability check runs on a worker thread and caches the version, so the second
        // call returns the cached text at once.
        PythonStatus = await _python.IsPythonAvailableAsync()
            ? _python.GetPythonVersion() ?? ""
            : "⚠️ Python was not found. Install Python 3 and add it to PATH.";
    }

    // ── Files ──

    [RelayCommand]
    private Task Open() => RunSafe(async () =>
    {
        var file = await _files.OpenFileAsync();
        if (file is null) return;
        _file = file;
        Code = file.Content;
        FileName = file.FileName;
        // Later runs then use the opened file's folder, so relative paths in the code resolve next
        // to it; a path with no folder keeps the previous working directory.
        if (Path.GetDirectoryName(file.FilePath) is { Length: > 0 } dir)
            _python.WorkingDirectory = dir;
    });

    [RelayCommand]
    private Task Save() => RunSafe(async () =>
    {
        // The bound text is copied into the file before saving, because edits update only Code.
        _file.Content = Code;
        ShowSaved(await _files.SaveFileAsync(_file));
    });

    [RelayCommand]
    private Task SaveAs() => RunSafe(async () =>
    {
        _file.Content = Code;
        ShowSaved(await _files.SaveFileAsAsync(_file));
    });

    private void ShowSaved(bool ok)
    {
        // On success FileName is taken from _file.FilePath, so it follows whatever path the save
        // left there.
        if (ok) FileName = Path.GetFileName(_file.FilePath);
        StatusMessage = ok ? $"Saved {_file.FilePath}" : "Could not save the file.";
    }

    // ── Running ──

    [RelayCommand]
    private async Task Run()
    {
        string? stdin = null;
        var prompts = InputPrompts(Code);
        // One prompt is collected for each input() call found, on a modal page; a null result
        // means the page was cancelled, and the run is abandoned.
        if (prompts.Count > 0)
        {
            var page = new StdinInputPage(prompts);
            await Shell.Current.Navigation.PushModalAsync(page);
            stdin = await page.WaitForInputAsync();
            if (stdin is null) return;
        }

        // Any console session is ended first, so its output stops landing in Output.
        await EndSessionAsync();
        var cts = _cts = new CancellationTokenSource();
        Output = "";
        await RunSafe(async () =>
        {
            // The run uses the cts captured here; Stop cancels it through _cts until a later run
            // replaces it.
            var result = await _python.ExecuteAsync(Code, cts.Token, stdin);
            // A success clears LastError; a failure shows the error text in place of any output.
            LastError = result.Success ? "" : result.Error;
            Output = result.Success ? result.Output : result.Error;
        }, "Running…");
    }

    /// <summary>The prompts of the input(...) calls in order; a call without a text prompt gives "".</summary>
    private static List<string> InputPrompts(string code) =>
        Regex.Matches(code, @"\binput\s*\(\s*(?:""([^""\n]*)""|'([^'\n]*)')?")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .ToList();

    [RelayCommand]
    private async Task RunInConsole()
    {
        await EndSessionAsync();
        var cts = _cts = new CancellationTokenSource();
        Output = "";
        // The same cts goes to the session, so Stop cancels it and the executor's registration
        // kills the process.
        var session = await _python.StartInteractiveAsync(Code, cts.Token);
        if (session is null)
        {
            Output = "Could not start Python.";
            return;
        }

        _session = session;
        IsConsoleRunning = true;
        // Each handler goes through Append, so a late event from a session that has been replaced
        // is dropped.
        session.OutputReceived += line => Append(session, line + "\n");
        session.ErrorReceived += line => Append(session, line + "\n");
        session.PromptReceived += prompt => Append(session, prompt);
        session.Completed += async (code, elapsed) =>
        {
            // A false result means the session was already replaced and EndSessionAsync has
            // disposed it, so the handler stops there.
            if (!Append(session, $"\n— Process finished with exit code {code} in {elapsed.TotalSeconds:0.00}s —\n"))
                return;
            _session = null;
            IsConsoleRunning = false;
            await session.DisposeAsync();
        };
    }

    [RelayCommand]
    private async Task SendInput()
    {
        if (_session is not { } session) return;
        var line = ConsoleInput;
        ConsoleInput = "";
        // The typed line is added to the output first, so the transcript shows what was sent.
        Append(session, line + "\n");
        await session.SendInputAsync(line);
    }

    [RelayCommand]
    private void Stop() => _cts?.Cancel();

    /// <summary>Adds text to the output while the session is the current one; false for a replaced session.</summary>
    private bool Append(InteractiveSession session, string text)
    {
        lock (_outputLock)
        {
            // This is a reference comparison; for example, output from a session that a new run
            // has replaced is ignored.
            if (_session != session) return false;
            Output += text;
            return true;
        }
    }

    private async Task EndSessionAsync()
    {
        if (_session is not { } old) return;
        // _session is cleared first, so Append rejects the old session's remaining events before
        // it is disposed.
        _session = null;
        IsConsoleRunning = false;
        await old.DisposeAsync();
    }

    // ── AI ──

    [RelayCommand]
    private async Task AskAi(AiAction action)
    {
        if (action == AiAction.Chat)
        {
            // The chat action only switches to the chat tab; no AI request is made here.
            await Shell.Current.GoToAsync("///chat");
            return;
        }

        await RunSafe(async () =>
        {
            // A scope per request: the service is made from the saved settings and disposed after.
            using var scope = _services.CreateScope();
            var ai = scope.ServiceProvider.GetRequiredService<IAiService>();
            AiAnswer = "";
            // Test generation streams its answer, appending each piece so the text grows as it
            // arrives.
            if (action == AiAction.GenerateTests)
            {
                var request = new AiRequest { Prompt = $"Write unit tests for this Python code:\n\n```python\n{Code}\n```" };
                await foreach (var piece in ai.StreamResponseAsync(request))
                    AiAnswer += piece;
                return;
            }

            var response = action switch
            {
                AiAction.ExplainCode => await ai.ExplainCodeAsync(Code, inArabic: ExplainInArabic),
                AiAction.FixErrors => await ai.FixErrorsAsync(Code, LastError),
                AiAction.OptimizeCode => await ai.OptimizeCodeAsync(Code),
                AiAction.CompleteCode => await ai.CompleteCodeAsync(Code, CursorPosition),
                _ => throw new ArgumentOutOfRangeException(nameof(action)),
            };
            // A failure shows its error message, or nothing when none is given.
            AiAnswer = response.Success ? response.Content : response.ErrorMessage ?? "";
        }, "Asking AI…");
    }

    // ── Theme and tabs ──

    [RelayCommand]
    private void ToggleTheme() => _theme.ToggleTheme();

    /// <summary>
    /// The route comes from the view as given, for example an absolute tab route such as "///chat".
    /// </summary>
    [RelayCommand]
    private Task GoTo(string route) => Shell.Current.GoToAsync(route);
}
