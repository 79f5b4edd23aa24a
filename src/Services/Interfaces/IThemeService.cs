/*
 * Switches between dark and light themes and raises ThemeChanged with a bool.
 */
using System;

namespace PyStudio.Services.Interfaces
{
    public interface IThemeService
    {
        bool IsDarkMode { get; }
        void ToggleTheme();
        void SetTheme(bool isDark);
        event Action<bool>? ThemeChanged;
    }
}
