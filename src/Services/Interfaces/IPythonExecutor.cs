/*
 * Runs Python code either once, with optional stdin text, or as an interactive session that may
 * come back null. It also reports availability, version and path.
 */
using System.Threading;
using System.Threading.Tasks;
using PyStudio.Models;

namespace PyStudio.Services.Interfaces
{
    public interface IPythonExecutor
    {
        Task<ExecutionResult> ExecuteAsync(string code, CancellationToken ct = default, string? stdinContent = null);
        Task<InteractiveSession?> StartInteractiveAsync(string code, CancellationToken ct);
        Task<bool> IsPythonAvailableAsync();
        string? GetPythonVersion();
        string? GetPythonPath();
        string WorkingDirectory { get; set; }
    }

}
