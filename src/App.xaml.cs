/*
 * Creates the app window showing the injected shell, sets its title and minimum size, and applies
 * WindowChrome to the native window once, on first activation.
 */
using PyStudio.Platforms.Windows;

namespace PyStudio;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App(AppShell shell)
    {
        InitializeComponent();
        MainPage = shell;
    }

    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        var window = base.CreateWindow(activationState);

        window.Title = "4My Code";
        window.MinimumWidth = 900;
        window.MinimumHeight = 620;

        window.Activated += OnFirstActivated;
        return window;
    }

    private void OnFirstActivated(object? sender, EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Window window) return;
        // Unsubscribing here limits the chrome setup to the first activation; later activations of
        // this window skip it.
        window.Activated -= OnFirstActivated;

        if (window.Handler?.PlatformView is Microsoft.UI.Xaml.Window nativeWindow)
            WindowChrome.Apply(nativeWindow);
    }
}
