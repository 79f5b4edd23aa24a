/*
 * Drives an EditorViewModel resolved from the headless app host through running code, stdin input,
 * console sessions, stop, AI actions, file open and save, theme and navigation. Python really
 * executes, so the tests poll with TestHost.Until for status and output instead of assuming
 * timing. The AI tests run inside WithStandInAi, which points the Groq preferences at the backend
 * and restores them afterwards. File tests choose what the picker returns through
 * HeadlessPlatform.PickedFile. The modal stdin page is found on Shell's modal stack and driven by
 * clicking its buttons by their text.
 */
using MauiHost;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using PyStudio.ViewModels;
using PyStudio.Views;

namespace PyStudio.Tests;

public class EditorTests
{
    /// <summary>
    /// The preference keys that WithStandInAi overrides; the same order is used to save and to
    /// restore them.
    /// </summary>
    private static readonly string[] AiKeys = ["ai_provider", "groq_api_key", "groq_base_url"];

    /// <summary>
    /// Reads TestHost.App only so the app host exists before the test runs.
    /// </summary>
    public EditorTests() => _ = TestHost.App;

    /// <summary>Points the Groq settings at the backend stand-in for the test, then puts them back.</summary>
    private static async Task WithStandInAi(Func<Task> test)
    {
        // Null marks a key that was absent, so restoring removes it instead of writing an empty
        // string; Get alone with a default of "" could not tell absent from empty.
        var saved = AiKeys.Select(k => Preferences.ContainsKey(k) ? Preferences.Get(k, "") : null).ToArray();
        Preferences.Set("ai_provider", "Groq");
        Preferences.Set("groq_api_key", "gsk-test");
        Preferences.Set("groq_base_url", TestHost.Backend.BaseUrl + "/v1/");
        try { await test(); }
        finally
        {
            // The restore runs in finally, so a failing test still puts the preferences back,
            // including the key that one test removes.
            for (var i = 0; i < AiKeys.Length; i++)
                if (saved[i] is { } value) Preferences.Set(AiKeys[i], value); else Preferences.Remove(AiKeys[i]);
        }
    }

    [Fact]
    public Task RunShowsOutputOrErrorAndFixErrorsSendsTheError() => WithStandInAi(async () =>
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        Assert.Equal("main.py", vm.FileName);
        // The run waits until the interpreter has reported its status (15 is the limit given to
        // Until), and that status must name Python 3.
        await TestHost.Until(() => vm.PythonStatus != "", 15);
        Assert.StartsWith("Python 3", vm.PythonStatus);

        vm.Code = "print('مرحبا', 6 * 7)";
        await vm.RunCommand.ExecuteAsync(null);
        // Trimmed because the printed line ends with a newline.
        Assert.Equal("مرحبا 42", vm.Output.Trim());

        vm.Code = "print('before')\n1 / 0";
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Contains("ZeroDivisionError", vm.Output);
        // When the code raises, the output holds the error, and the line printed before it is not
        // shown.
        Assert.DoesNotContain("before", vm.Output);

        // FixErrors sends the last code and error, and the backend echoes the prompt, so the
        // answer contains both the failing line and the exception message.
        await vm.AskAiCommand.ExecuteAsync(AiAction.FixErrors);
        Assert.Contains("1 / 0", vm.AiAnswer);
        Assert.Contains("ZeroDivisionError: division by zero", vm.AiAnswer);
    });

    [Fact]
    public async Task InputOpensTheStdinPageWithThePromptsAndCancelRunsNothing()
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        vm.Code = "name = input(\"Name: \")\nage = input()\nprint('Hello', name, age)";
        // Not awaited yet: the run waits on the stdin page, which the test must fill in first.
        var run = vm.RunCommand.ExecuteAsync(null);
        var page = await ModalStdinPage();
        // The hint lists every input() call in order with its prompt literal; the second call has
        // no prompt, so nothing follows "2. ".
        Assert.Equal("Expected inputs in order:\n  1. Name: \n  2. ", page.FindByName<Label>("HintLabel").Text);
        page.FindByName<Editor>("StdinEditor").Text = "سارة\n12";
        Click(page, "▶ Run");
        await run;
        // Prompts are written to the output but typed input is not, so "Name: " runs straight into
        // "Hello".
        Assert.Equal("Name: Hello سارة 12", vm.Output.Trim());
        // Waits for the modal to close so the next run's page is the one found.
        await TestHost.Until(() => Shell.Current.Navigation.ModalStack.Count == 0, 15);

        // A unique temp path that the script writes only if input() returns, so the file's absence
        // proves that Cancel ran nothing.
        var marker = Path.Combine(Path.GetTempPath(), $"ran{Guid.NewGuid():N}");
        vm.Code = $"open(r'{marker}', 'w').write(input('x? '))";
        run = vm.RunCommand.ExecuteAsync(null);
        Click(await ModalStdinPage(), "✕ Cancel");
        await run;
        Assert.False(File.Exists(marker));
        // After Cancel the output still shows the previous run.
        Assert.Equal("Name: Hello سارة 12", vm.Output.Trim());
        await TestHost.Until(() => Shell.Current.Navigation.ModalStack.Count == 0, 15);

        // The system back button closes the page as Cancel does.
        run = vm.RunCommand.ExecuteAsync(null);
        (await ModalStdinPage()).SendBackButtonPressed();
        // After the back button the test pops the modal itself, and the run must then finish
        // within 10 seconds.
        await Shell.Current.Navigation.PopModalAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(File.Exists(marker));
    }

    private static async Task<StdinInputPage> ModalStdinPage()
    {
        await TestHost.Until(() => Shell.Current.Navigation.ModalStack.LastOrDefault() is StdinInputPage, 15);
        return (StdinInputPage)Shell.Current.Navigation.ModalStack.Last();
    }

    /// <summary>
    /// Single throws unless exactly one button carries this text.
    /// </summary>
    private static void Click(Page page, string text) =>
        page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text).SendClicked();

    [Fact]
    public async Task ConsoleRunPromptsTakesALineAndReportsTheExitCode()
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        vm.Code = "name = input('Name: ')\nprint('Hello', name)";
        // The command returns once the session starts; IsConsoleRunning stays true until the
        // process exits.
        await vm.RunInConsoleCommand.ExecuteAsync(null);
        Assert.True(vm.IsConsoleRunning);
        // The prompt has no newline, so while input is awaited the output is exactly the prompt.
        await TestHost.Until(() => vm.Output == "Name: ", 15);

        vm.ConsoleInput = "Ali";
        await vm.SendInputCommand.ExecuteAsync(null);
        await TestHost.Until(() => !vm.IsConsoleRunning, 15);
        // The sent line is echoed after the prompt, then the program's output, then a line with
        // the exit code.
        Assert.StartsWith("Name: Ali\nHello Ali\n", vm.Output);
        Assert.Contains("exit code 0", vm.Output);
    }

    [Fact]
    public async Task StopKillsASessionOrCancelsARun()
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        vm.Code = "import time\nprint('started')\ntime.sleep(30)";
        await vm.RunInConsoleCommand.ExecuteAsync(null);
        await TestHost.Until(() => vm.Output.StartsWith("started"), 15);
        // Stop kills the sleeping process, so an exit code is reported but it is not 0.
        vm.StopCommand.Execute(null);
        await TestHost.Until(() => !vm.IsConsoleRunning, 15);
        Assert.DoesNotContain("exit code 0", vm.Output);
        Assert.Contains("exit code", vm.Output);

        var run = vm.RunCommand.ExecuteAsync(null);
        // The half-second pause lets the run start first; stopping it then leaves only the
        // cancellation message.
        await Task.Delay(500);
        vm.StopCommand.Execute(null);
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Execution cancelled.", vm.Output);
    }

    [Fact]
    public Task AiActionsAnswerFromTheSettingsOfTheMoment() => WithStandInAi(async () =>
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        vm.Code = "def add(a, b):\n    return a + b";

        await vm.AskAiCommand.ExecuteAsync(AiAction.ExplainCode);
        // The model name and the echoed prompt show exactly what the backend received.
        Assert.StartsWith("[llama-3.3-70b-versatile] You said: Explain this Python code", vm.AiAnswer);
        Assert.Contains(vm.Code, vm.AiAnswer);
        // Turning on ExplainInArabic adds an Arabic instruction to the prompt, which the echo
        // shows.
        vm.ExplainInArabic = true;
        await vm.AskAiCommand.ExecuteAsync(AiAction.ExplainCode);
        Assert.Contains("باللغة العربية", vm.AiAnswer);

        await vm.AskAiCommand.ExecuteAsync(AiAction.OptimizeCode);
        Assert.Contains("Optimize this Python code", vm.AiAnswer);

        // The cursor sits at the end of the first line, and CompleteCode marks that spot with
        // |CURSOR| in the code it sends.
        vm.CursorPosition = "def add(a, b):".Length;
        await vm.AskAiCommand.ExecuteAsync(AiAction.CompleteCode);
        Assert.Contains("def add(a, b):|CURSOR|\n    return", vm.AiAnswer);

        await vm.AskAiCommand.ExecuteAsync(AiAction.GenerateTests);
        Assert.Contains("tests", vm.AiAnswer);
        Assert.Contains(vm.Code, vm.AiAnswer);

        // The key is read at each request: without it the mock's message shows.
        Preferences.Remove("groq_api_key");
        await vm.AskAiCommand.ExecuteAsync(AiAction.ExplainCode);
        Assert.Contains("API key not configured", vm.AiAnswer);
    });

    [Fact]
    public async Task OpenSaveAndSaveAsThroughThePicker()
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        var python = TestHost.Resolve<IPythonExecutor>();
        // Opening a file moves the executor's working directory, so the old one is saved and
        // restored in finally.
        var workingDirectory = python.WorkingDirectory;
        try
        {
            vm.Code = "unchanged";
            // A null pick acts as a cancelled picker: the code and file name stay as they were.
            HeadlessPlatform.PickedFile = null;
            await vm.OpenCommand.ExecuteAsync(null);
            Assert.Equal(("unchanged", "main.py"), (vm.Code, vm.FileName));

            var dir = Directory.CreateTempSubdirectory().FullName;
            var picked = Path.Combine(dir, "hello.py");
            await File.WriteAllTextAsync(picked, "print('hi')");
            HeadlessPlatform.PickedFile = picked;
            await vm.OpenCommand.ExecuteAsync(null);
            // Opening sets the code and file name and makes the file's folder the working
            // directory.
            Assert.Equal(("print('hi')", "hello.py", dir), (vm.Code, vm.FileName, python.WorkingDirectory));

            // A file that can't be read shows why and leaves the open document as it was.
            HeadlessPlatform.PickedFile = Path.Combine(dir, "gone.py");
            await vm.OpenCommand.ExecuteAsync(null);
            Assert.Equal(("print('hi')", "hello.py"), (vm.Code, vm.FileName));
            Assert.NotEmpty(vm.StatusMessage);

            vm.Code = "print('saved')";
            // Save writes back to the path that was opened.
            await vm.SaveCommand.ExecuteAsync(null);
            Assert.Equal("print('saved')", await File.ReadAllTextAsync(picked));

            vm.Code = "print('copy')";
            // Save As writes a new file under AppDataDirectory/scripts whose name starts with
            // "hello", and leaves the opened file untouched.
            await vm.SaveAsCommand.ExecuteAsync(null);
            var copy = Path.Combine(FileSystem.AppDataDirectory, "scripts", vm.FileName);
            Assert.StartsWith("hello", vm.FileName);
            Assert.Equal("print('copy')", await File.ReadAllTextAsync(copy));
            Assert.Equal("print('saved')", await File.ReadAllTextAsync(picked));
        }
        finally
        {
            HeadlessPlatform.PickedFile = null;
            python.WorkingDirectory = workingDirectory;
        }
    }

    [Fact]
    public async Task ThemeToggleAndTabButtons()
    {
        var vm = TestHost.Resolve<EditorViewModel>();
        var theme = TestHost.Resolve<IThemeService>();
        // The starting theme is recorded so the two toggles can be checked to return to it.
        var dark = theme.IsDarkMode;
        vm.ToggleThemeCommand.Execute(null);
        Assert.Equal(dark ? AppTheme.Light : AppTheme.Dark, Application.Current!.UserAppTheme);
        vm.ToggleThemeCommand.Execute(null);
        Assert.Equal(dark, theme.IsDarkMode);

        foreach (var route in new[] { "///settings", "///pyexam" })
        {
            // Routes are absolute ("///..."), and the reported location has one leading slash
            // fewer, hence route[1..].
            await vm.GoToCommand.ExecuteAsync(route);
            Assert.Equal(route[1..], Shell.Current.CurrentState.Location.OriginalString);
        }
        // The Chat action navigates to the chat page rather than answering in the editor.
        await vm.AskAiCommand.ExecuteAsync(AiAction.Chat);
        Assert.Equal("//chat", Shell.Current.CurrentState.Location.OriginalString);
        // Returns to the editor so later tests start there.
        await Shell.Current.GoToAsync("///editor");
    }
}
