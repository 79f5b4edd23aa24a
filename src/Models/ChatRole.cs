/*
 * Distinguishes three speakers in a chat history: system, user and assistant.
 */
namespace PyStudio.Models
{
    public enum ChatRole
    {
        System,
        User,
        Assistant
    }
}
