/*
 * Exercises PythonExecutor against a real Python 3 interpreter: plain runs that check the working
 * directory, non-ASCII output, piped stdin, a failing script and cancellation, then an interactive
 * session driven through its events. Each constructor reads TestHost.Backend so the headless
 * platform and its Preferences exist before any service is built.
 */
using System.Diagnostics;
using PyStudio.Services;

namespace PyStudio.Tests;

public class PythonExecutorTests
{
    /// <summary>
    /// Only the read matters; the Lazy behind it initialises once, so every later test class reuses
    /// the same platform and backend.
    /// </summary>
    public PythonExecutorTests() => _ = TestHost.Backend;

    [Fact]
    public async Task RunsScriptsWithOutputInputErrorsAndCancel()
    {
        var python = new PythonExecutor();
        Assert.True(await python.IsPythonAvailableAsync());
        Assert.StartsWith("Python 3", python.GetPythonVersion());

        var dir = Directory.CreateTempSubdirectory().FullName;
        python.WorkingDirectory = dir;
        var hello = await python.ExecuteAsync("import os\nprint('مرحبا', 6 * 7)\nprint(os.getcwd())");
        Assert.True(hello.Success);
        // CRLF is folded to LF so the check holds on every platform; the second line shows the
        // process started in WorkingDirectory.
        Assert.Equal($"مرحبا 42\n{dir}\n", hello.Output.Replace("\r\n", "\n"));

        var echo = await python.ExecuteAsync("name = input()\nprint('Hi ' + name)", stdinContent: "سارة\n");
        Assert.Equal("Hi سارة", echo.Output.Trim());

        var failing = await python.ExecuteAsync("print('before')\n1 / 0");
        Assert.False(failing.Success);
        // Output printed before the exception still reaches Output, while the traceback lands in
        // Error.
        Assert.Equal("before", failing.Output.Trim());
        Assert.Contains("ZeroDivisionError", failing.Error);

        // The token fires after 500 ms against a 30 s sleep, so finishing well under 10 s shows
        // the process was stopped rather than waited out.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var watch = Stopwatch.StartNew();
        var cancelled = await python.ExecuteAsync("import time\ntime.sleep(30)", cts.Token);
        Assert.False(cancelled.Success);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task InteractiveSessionPromptsTakesALineAndCompletes()
    {
        var python = new PythonExecutor();
        await using var session = await python.StartInteractiveAsync("name = input('Name: ')\nprint('Hello', name)", CancellationToken.None);
        Assert.NotNull(session);

        // TaskCompletionSources turn the session's events into awaitable tasks; TrySetResult
        // ignores any repeat event.
        var prompt = new TaskCompletionSource<string>();
        var output = new List<string>();
        var completed = new TaskCompletionSource<int>();
        session!.PromptReceived += p => prompt.TrySetResult(p);
        session.OutputReceived += line => { lock (output) output.Add(line); };
        session.Completed += (code, _) => completed.TrySetResult(code);

        // The prompt has no trailing newline, so the session must report it before the line ends;
        // the timeout keeps a hang from stalling the run.
        Assert.Equal("Name: ", await prompt.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await session.SendInputAsync("Ali");
        Assert.Equal(0, await completed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("Hello Ali", output);
    }
}
