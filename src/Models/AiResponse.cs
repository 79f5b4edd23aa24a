namespace PyStudio.Models;

/// <summary>A whole AI answer; ErrorMessage says why when Success is false.</summary>
public class AiResponse
{
    public bool Success { get; set; }
    public string Content { get; set; } = "";
    /// <summary>The first python block of Content, when there is one.</summary>
    public string? Code { get; set; }
    public string? ErrorMessage { get; set; }
    public int TokensUsed { get; set; }
}

/// <summary>A free prompt for a streamed answer.</summary>
public class AiRequest
{
    public string Prompt { get; set; } = "";
}
