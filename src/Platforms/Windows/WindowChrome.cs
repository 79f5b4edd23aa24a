namespace PyStudio.Platforms.Windows;

/// <summary>The native window's chrome: the pages draw their own title bars.</summary>
public static class WindowChrome
{
    public static void Apply(Microsoft.UI.Xaml.Window window) => window.ExtendsContentIntoTitleBar = true;
}
