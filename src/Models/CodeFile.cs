namespace PyStudio.Models;

/// <summary>A Python source file open in the editor.</summary>
public class CodeFile
{
    public string FileName { get; set; } = "main.py";
    public string FilePath { get; set; } = "";
    public string Content { get; set; } = "";
    public bool IsModified { get; set; }
    public DateTime LastSaved { get; set; }
}
