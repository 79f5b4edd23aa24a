/*
 * Keeps the light/dark choice, which defaults to dark when nothing is saved, and applies it at
 * construction. SetTheme and ToggleTheme persist the value, apply it to the running application,
 * then raise ThemeChanged.
 */
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

public class ThemeService : IThemeService
{
    private bool _isDark;

    public bool IsDarkMode => _isDark;
    public event Action<bool>? ThemeChanged;

    public ThemeService()
    {
        _isDark = Preferences.Get("dark_mode", true);
        ApplyTheme();
    }

    public void ToggleTheme() => SetTheme(!_isDark);

    public void SetTheme(bool isDark)
    {
        _isDark = isDark;
        Preferences.Set("dark_mode", isDark);
        ApplyTheme();
        // Raised last, so handlers see the saved theme already applied.
        ThemeChanged?.Invoke(isDark);
    }

    private void ApplyTheme()
    {
        // Guard: Application.Current may be null
        if (Application.Current is not null)
            Application.Current.UserAppTheme =
                _isDark ? AppTheme.Dark : AppTheme.Light;
    }
}
