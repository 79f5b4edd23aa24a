/*
 * Names six kinds of AI task, from explaining code to generating tests.
 */
namespace PyStudio.Models
{
    public enum AiAction
    {
        ExplainCode,
        FixErrors,
        OptimizeCode,
        Chat,
        CompleteCode,
        GenerateTests
    }
}
