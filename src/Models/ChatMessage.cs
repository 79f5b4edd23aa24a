using CommunityToolkit.Mvvm.ComponentModel;

namespace PyStudio.Models;

/// <summary>One chat bubble; Content and IsLoading change while an answer arrives.</summary>
public partial class ChatMessage : ObservableObject
{
    public ChatRole Role { get; set; }
    public bool IsUser => Role == ChatRole.User;
    public DateTime Timestamp { get; set; } = DateTime.Now;

    [ObservableProperty] private string _content = "";
    [ObservableProperty] private bool _isLoading;
}
