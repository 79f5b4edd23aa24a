/*
 * Runs Python code as a child process. The interpreter is found on PATH once and then cached. Each
 * run writes the code to a uniquely named temporary .py file, and CreateStartInfo sets redirected
 * UTF-8 streams and the working directory. ExecuteAsync waits for the whole run, returns what was
 * captured and then deletes the script. StartInteractiveAsync instead gives a process that is
 * built but not started here, together with the script path, to an InteractiveSession. Run
 * failures come back as an error result or null rather than as exceptions.
 */
using System.Diagnostics;
using System.Text;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

/// <summary>
/// Runs user code with the Python found on PATH: each run writes the code to a temporary script
/// and starts it in WorkingDirectory with UTF-8 input and output.
/// </summary>
public class PythonExecutor : IPythonExecutor
{
    private string? _pythonPath;
    private string? _version;
    /// <summary>
    /// With _searched the PATH scan runs once per instance; a miss is cached as well, so a Python
    /// installed later isn't found by this instance.
    /// </summary>
    private bool _searched;

    public string WorkingDirectory { get; set; } = FileSystem.AppDataDirectory;

    public string? GetPythonPath()
    {
        if (!_searched)
        {
            _searched = true;
            // Directories are tried in PATH order and, within each, the names in this order; the
            // first file that exists wins.
            var names = OperatingSystem.IsWindows() ? new[] { "python.exe", "python3.exe" } : new[] { "python3", "python" };
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            _pythonPath = dirs.SelectMany(d => names.Select(n => Path.Combine(d, n))).FirstOrDefault(File.Exists);
        }
        return _pythonPath;
    }

    /// <summary>What "python --version" prints, e.g. "Python 3.11.6"; null when it can't run.</summary>
    public string? GetPythonVersion()
    {
        // A failed check leaves _version null, so the next call tries again.
        if (_version is null && GetPythonPath() is { } python)
        {
            try
            {
                using var process = Process.Start(CreateStartInfo(python, "--version"))!;
                // The text of both streams is joined because the version may be printed on either
                // one.
                var text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                _version = process.ExitCode == 0 ? text.Trim() : null;
            }
            catch { }
        }
        return _version;
    }

    /// <summary>
    /// Task.Run keeps the PATH scan and the version process off the caller's thread.
    /// </summary>
    public Task<bool> IsPythonAvailableAsync() => Task.Run(() => GetPythonVersion() is not null);

    public async Task<ExecutionResult> ExecuteAsync(string code, CancellationToken ct = default, string? stdinContent = null)
    {
        if (GetPythonPath() is not { } python)
            return new ExecutionResult { Error = "Python was not found on PATH." };

        var script = WriteTempScript(code);
        try
        {
            using var process = Process.Start(CreateStartInfo(python, script))!;
            // Both streams start draining as tasks before the wait, so a script that fills one
            // pipe can't stall on it.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            try
            {
                if (stdinContent is not null)
                    await process.StandardInput.WriteAsync(stdinContent);
                // Closing stdin gives the script end-of-file, so an input() past the supplied
                // lines raises EOFError instead of waiting forever.
                process.StandardInput.Close();
            }
            catch (IOException) { } // the script ended without reading its input

            try
            {
                await process.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also ends any processes the script started. Only stdout
                // is kept from a cancelled run.
                process.Kill(entireProcessTree: true);
                return new ExecutionResult { Output = await stdout, Error = "Execution cancelled." };
            }

            return new ExecutionResult
            {
                Success = process.ExitCode == 0,
                Output = await stdout,
                Error = await stderr,
            };
        }
        catch (Exception ex)
        {
            return new ExecutionResult { Error = ex.Message };
        }
        finally
        {
            // The script is deleted whatever the outcome, including cancellation and exceptions.
            try { File.Delete(script); } catch { }
        }
    }

    public Task<InteractiveSession?> StartInteractiveAsync(string code, CancellationToken ct)
    {
        if (GetPythonPath() is not { } python || ct.IsCancellationRequested)
            return Task.FromResult<InteractiveSession?>(null);

        var script = WriteTempScript(code);
        try
        {
            // -u: unbuffered, so prompts printed without a newline reach the session at once.
            var session = new InteractiveSession(new Process { StartInfo = CreateStartInfo(python, "-u", script) }, script);
            // Cancelling the token kills the session's process.
            ct.Register(session.Kill);
            return Task.FromResult<InteractiveSession?>(session);
        }
        catch
        {
            try { File.Delete(script); } catch { }
            return Task.FromResult<InteractiveSession?>(null);
        }
    }

    private ProcessStartInfo CreateStartInfo(string python, params string[] args)
    {
        var info = new ProcessStartInfo(python)
        {
            WorkingDirectory = Directory.Exists(WorkingDirectory) ? WorkingDirectory : Path.GetTempPath(),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each argument separately, so a script path containing spaces reaches
        // Python intact.
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // These two variables make Python use UTF-8 for its standard streams and for open(),
        // matching the decoding set above.
        info.Environment["PYTHONIOENCODING"] = "utf-8";
        info.Environment["PYTHONUTF8"] = "1";
        return info;
    }

    private static string WriteTempScript(string code)
    {
        // The GUID in N format (32 hex digits) gives each script its own name, so concurrent runs
        // never overwrite each other's file.
        var path = Path.Combine(Path.GetTempPath(), $"pystudio_{Guid.NewGuid():N}.py");
        File.WriteAllText(path, code, new UTF8Encoding(false));
        return path;
    }
}
