using Microsoft.Extensions.DependencyInjection;

namespace PyStudio;

public partial class AppShell : Shell
{
	public AppShell(IServiceProvider services)
	{
		InitializeComponent();

		// Pages are resolved lazily on first navigation, so the window opens with an empty shell.
		this.EditorTab.ContentTemplate =
			new DataTemplate(() => services.GetRequiredService<Views.EditorPage>());
		// Each template calls the service provider when its tab is first shown, so page lifetime
		// follows the registration.
		this.ChatTab.ContentTemplate =
			new DataTemplate(() => services.GetRequiredService<Views.ChatPage>());
		this.SettingsTab.ContentTemplate =
			new DataTemplate(() => services.GetRequiredService<Views.SettingsPage>());
		this.PyExamTab.ContentTemplate =
			new DataTemplate(() => services.GetRequiredService<Views.PyExamPage>());

		// Keep the title bar auto padding off whenever the native NavigationView is (re)created.
		this.HandlerChanged += (_, _) =>
		{
			// The handler can be replaced or set to null, so this check runs on every change and
			// skips when no NavigationView exists.
			if (this.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.NavigationView nav)
				nav.IsTitleBarAutoPaddingEnabled = false;
		};

		// Hide the tab bar.
		Shell.SetTabBarIsVisible(this, false);
	}
}
