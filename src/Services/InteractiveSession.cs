/*
 * Starts the given process and relays its output to subscribers as whole lines, raising every
 * event through MainThread. Output comes either from the stdout and stderr pipes or from an output
 * file polled on a timer. A partial stdout line is reported as a prompt when, in pipe mode, no
 * more data arrives within 100 ms, or, in file mode, a prompt marker file exists. A background
 * task awaits exit and then waits for the readers to finish before raising Completed. Input goes
 * to stdin or is written to a data file, and DisposeAsync kills the process tree and deletes the
 * temporary files.
 */
using System.Diagnostics;
using System.Text;

namespace PyStudio.Services;

/// <summary>
/// Streams stdin/stdout/stderr interaction for a running interactive Python session.
/// Line events are always dispatched on the main thread.
/// </summary>
public sealed class InteractiveSession : IAsyncDisposable
{
    private readonly Process _process;
    private readonly string  _tempFile;
    private readonly string? _stdinDataFile;
    private readonly string? _outputFile;
    private readonly string? _promptFile;
    /// <summary>
    /// Starts at construction, so the elapsed time passed to Completed includes the wait for the
    /// readers to drain after exit.
    /// </summary>
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    /// <summary>
    /// Set only by DisposeAsync; both reader loops check it on each iteration, and SendInputAsync
    /// and Kill return early once it is true.
    /// </summary>
    private bool _disposed;

    public event Action<string>? OutputReceived;
    public event Action<string>? ErrorReceived;
    public event Action<string>? PromptReceived;   // partial line printed without newline
    public event Action<int, TimeSpan>? Completed; // exitCode, elapsed

    internal InteractiveSession(Process process, string tempFile, string? stdinDataFile = null, string? outputFile = null, string? promptFile = null)
    {
        _process  = process;
        _tempFile = tempFile;
        _stdinDataFile = stdinDataFile;
        _outputFile    = outputFile;
        _promptFile    = promptFile;
        process.EnableRaisingEvents = false;

        // The process starts inside the constructor and the readers begin immediately. In pipe
        // mode the start info must redirect stdout and stderr, or the reads throw and the loops
        // end.
        process.Start();

        Task stdoutTask;
        Task stderrTask;
        if (_outputFile != null)
        {
            // Output is polled from a file instead of the pipes
            stdoutTask = ReadOutputFileAsync();
            // No stderr reader runs in file mode, so ErrorReceived is never raised there.
            stderrTask = Task.CompletedTask;
        }
        else
        {
            // Kick off reader loops for stdout and stderr
            stdoutTask = ReadStreamAsync(OutputPipe.Stdout);
            stderrTask = ReadStreamAsync(OutputPipe.Stderr);
        }

        // Watch for process exit — wait for streams to drain before firing Completed
        _ = Task.Run(async () =>
        {
            // Errors from the wait are swallowed so that Completed is still raised.
            try   { await _process.WaitForExitAsync(); }
            catch { }

            // Wait for readers to drain remaining buffered output
            await Task.WhenAll(stdoutTask, stderrTask);

            _sw.Stop();
            int code;
            // ExitCode throws when it cannot be read, and -1 is reported instead.
            try   { code = _process.ExitCode; }
            catch { code = -1; }
            // Captured into a local so the posted callback reports the time at completion, not the
            // time it runs.
            var captured = _sw.Elapsed;
            MainThread.BeginInvokeOnMainThread(() => Completed?.Invoke(code, captured));
        });
    }

    private enum OutputPipe { Stdout, Stderr }

    private async Task ReadOutputFileAsync()
    {
        long position = 0;
        var lineBuilder = new StringBuilder();
        // Kept across polls, so a multi-byte UTF-8 character split between two reads decodes whole.
        var decoder = Encoding.UTF8.GetDecoder();

        // Shares position, lineBuilder and decoder with the polling loop, so a line split across
        // two polls is joined.
        async Task ReadNewOutputAsync()
        {
            if (_outputFile == null || !File.Exists(_outputFile)) return;
            try
            {
                using var fs = new FileStream(_outputFile, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Nothing has been appended since the last poll, so there is nothing to read.
                if (fs.Length <= position) return;

                fs.Seek(position, SeekOrigin.Begin);
                // Reads everything appended since the last poll in one buffer.
                var buf = new byte[fs.Length - position];
                int read = await fs.ReadAsync(buf);
                position += read;

                var chars = new char[decoder.GetCharCount(buf, 0, read)];
                var text = new string(chars, 0, decoder.GetChars(buf, 0, read, chars, 0));
                foreach (char c in text)
                {
                    if (c == '\n')
                    {
                        // Trimming '\r' turns CRLF endings into plain lines.
                        var line = lineBuilder.ToString().TrimEnd('\r');
                        lineBuilder.Clear();
                        MainThread.BeginInvokeOnMainThread(() => OutputReceived?.Invoke(line));
                    }
                    else
                    {
                        lineBuilder.Append(c);
                    }
                }
            }
            catch { }
        }

        while (!_disposed)
        {
            bool exited;
            // HasExited is checked before reading, so output written just before exit is still
            // caught by this read or the final read.
            try   { exited = _process.HasExited; }
            catch { exited = true; }

            await ReadNewOutputAsync();

            // The prompt marker file signals that the pending partial line is an input prompt
            if (_promptFile != null && lineBuilder.Length > 0 && File.Exists(_promptFile))
            {
                try { File.Delete(_promptFile); }
                catch { }
                var prompt = lineBuilder.ToString();
                lineBuilder.Clear();
                MainThread.BeginInvokeOnMainThread(() => PromptReceived?.Invoke(prompt));
            }

            if (exited)
            {
                // After exit, waits 200 ms and reads once more to catch trailing writes before the
                // loop stops.
                await Task.Delay(200);
                await ReadNewOutputAsync();
                break;
            }

            // Sets the polling interval.
            await Task.Delay(50);
        }

        // Flush any remaining partial output (no trailing newline)
        if (lineBuilder.Length > 0)
        {
            var remaining = lineBuilder.ToString().TrimEnd('\r');
            MainThread.BeginInvokeOnMainThread(() => OutputReceived?.Invoke(remaining));
        }
    }

    private async Task ReadStreamAsync(OutputPipe pipe)
    {
        const int BufSize = 256;
        var buf = new char[BufSize];
        var lineBuilder = new StringBuilder();

        while (!_disposed)
        {
            Task<int> readTask;
            try
            {
                // The reader is fetched on each pass, and an exception here ends the loop.
                var reader = pipe == OutputPipe.Stdout ? _process.StandardOutput : _process.StandardError;
                readTask = reader.ReadAsync(buf, 0, BufSize);
            }
            catch { break; }

            // Only stdout with pending text races the read against 100 ms. For example, if "Name:
            // " arrives with no newline and nothing follows, PromptReceived("Name: ") fires. The
            // read is still awaited below, so no data is lost.
            if (pipe == OutputPipe.Stdout && lineBuilder.Length > 0)
            {
                var timerTask = Task.Delay(100);
                var winner = await Task.WhenAny(readTask, timerTask);
                if (winner != readTask)
                {
                    var prompt = lineBuilder.ToString();
                    lineBuilder.Clear();
                    MainThread.BeginInvokeOnMainThread(() => PromptReceived?.Invoke(prompt));
                }
            }

            int read;
            try   { read = await readTask; }
            catch { break; }

            // A read of 0 characters means end of stream and ends the loop.
            if (read == 0) break; // EOF

            // One chunk can hold several lines, and characters after the last newline stay
            // pending.
            for (int i = 0; i < read; i++)
            {
                char c = buf[i];
                if (c == '\n')
                {
                    var line = lineBuilder.ToString().TrimEnd('\r');
                    lineBuilder.Clear();
                    if (pipe == OutputPipe.Stdout)
                        MainThread.BeginInvokeOnMainThread(() => OutputReceived?.Invoke(line));
                    else
                        MainThread.BeginInvokeOnMainThread(() => ErrorReceived?.Invoke(line));
                }
                else
                {
                    lineBuilder.Append(c);
                }
            }
        }

        // Flush any remaining partial output (no trailing newline)
        if (lineBuilder.Length > 0)
        {
            var remaining = lineBuilder.ToString().TrimEnd('\r');
            if (pipe == OutputPipe.Stdout)
                MainThread.BeginInvokeOnMainThread(() => OutputReceived?.Invoke(remaining));
            else
                MainThread.BeginInvokeOnMainThread(() => ErrorReceived?.Invoke(remaining));
        }
    }

    public bool HasExited => _process.HasExited;

    /// <summary>Send a line of text to the running process's stdin.</summary>
    public async Task SendInputAsync(string line)
    {
        // Input is dropped once the session is disposed or the process has exited.
        if (_disposed || _process.HasExited) return;
        try
        {
            if (_stdinDataFile != null)
            {
                // Each call replaces the file's content with one line, encoded as UTF-8 without a
                // BOM, rather than appending to it.
                await File.WriteAllTextAsync(_stdinDataFile, line + "\n", new UTF8Encoding(false));
                return;
            }
            await _process.StandardInput.WriteLineAsync(line);
            // Flushing makes the line reach the process at once instead of waiting in the writer's
            // buffer.
            await _process.StandardInput.FlushAsync();
        }
        catch { /* process may have exited */ }
    }

    /// <summary>Force-kill the process tree.</summary>
    public void Kill()
    {
        if (_disposed) return;
        // Kills the entire tree, so child processes started by the script end too.
        try { _process.Kill(entireProcessTree: true); }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before the kill so the reader loops stop on their next check.
        _disposed = true;

        try { _process.Kill(entireProcessTree: true); }
        catch { }

        try
        {
            // Waits at most 3 seconds, and a timeout or other error is ignored.
            await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch { }
        _process.Dispose();

        // Each file is deleted in its own try block, so one failure does not stop the rest.
        try { if (File.Exists(_tempFile)) File.Delete(_tempFile); }
        catch { }

        try { if (_stdinDataFile != null && File.Exists(_stdinDataFile)) File.Delete(_stdinDataFile); }
        catch { }

        try { if (_outputFile != null && File.Exists(_outputFile)) File.Delete(_outputFile); }
        catch { }

        try { if (_promptFile != null && File.Exists(_promptFile)) File.Delete(_promptFile); }
        catch { }
    }
}
