// Stand-in for WinUI (Windows only): the native window and navigation view with the members that App,
// AppShell and WindowChrome use. Headless, no handler makes them, so they are never reached at run time.
namespace Microsoft.UI.Xaml
{
    public class Window
    {
        public bool ExtendsContentIntoTitleBar { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class NavigationView
    {
        public bool IsTitleBarAutoPaddingEnabled { get; set; }
    }
}
