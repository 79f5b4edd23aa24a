namespace PyStudio.Models;

/// <summary>Outcome of one run of a script: Success is a zero exit code.</summary>
public class ExecutionResult
{
    public bool Success { get; set; }
    public string Output { get; set; } = "";
    public string Error { get; set; } = "";
}
