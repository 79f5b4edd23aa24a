/*
 * Starts the app through TestHost and checks its window and shell: title, minimum size, the four
 * tab routes in order and the page each tab's template builds. It then pushes each listed page
 * onto the shell's navigation stack with binding diagnostics on, tab pages resolved from the app's
 * services and the rest built around resolved view models, and fails with the distinct messages of
 * any binding that broke. The finally block unhooks the handler and pops back to the root so later
 * tests start from a bare stack.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml.Diagnostics;
using PyStudio.ViewModels;
using PyStudio.Views;

namespace PyStudio.Tests;

public class StartTests
{
    [Fact]
    public void The_app_opens_its_window_with_the_four_tabs_and_their_pages()
    {
        var window = TestHost.Window;
        Assert.Equal("4My Code", window.Title);
        Assert.Equal((900d, 620d), (window.MinimumWidth, window.MinimumHeight));
        var shell = Assert.IsType<AppShell>(window.Page);
        Assert.Same(shell, Shell.Current);

        // Flattens shell items into sections and then into their contents, giving the tabs in
        // declared order.
        var tabs = shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items).ToList();
        Assert.Equal(new[] { "editor", "chat", "settings", "pyexam" }, tabs.Select(t => t.Route));
        Assert.Equal(new[] { typeof(EditorPage), typeof(ChatPage), typeof(SettingsPage), typeof(PyExamPage) },
            tabs.Select(t => t.ContentTemplate.CreateContent().GetType()));
    }

    [Fact]
    public async Task Every_page_opens_with_its_view_model_and_finds_its_resources_and_bindings()
    {
        // Reports each binding whose path the page's view model does not have.
        AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableDiagnostics", true);
        var failures = new List<string>();
        // The message is a format string whose arguments arrive separately, so they are joined
        // here.
        void OnFailed(object? sender, BindingBaseErrorEventArgs e) => failures.Add(string.Format(e.Message, e.MessageArgs));
        BindingDiagnostics.BindingFailed += OnFailed;
        try
        {
            // The list holds factories, so each page is built only after the handler is hooked and
            // just before its own push.
            var pages = new Func<Page>[]
            {
                TestHost.Resolve<EditorPage>, TestHost.Resolve<ChatPage>, TestHost.Resolve<SettingsPage>, TestHost.Resolve<PyExamPage>,
                () => new StdinInputPage(["Name: "]),
                () => new PyExamChallengePage(TestHost.Resolve<PyExamChallengeViewModel>()),
                () => new PyExamLeaderboardPage(TestHost.Resolve<PyExamLeaderboardViewModel>()),
                () => new PyExamClassDashboardPage(TestHost.Resolve<PyExamClassDashboardViewModel>()),
                () => new PyExamChallengeReviewPage(TestHost.Resolve<PyExamChallengeReviewViewModel>()),
                () => new PyExamPresetLibraryPage(TestHost.Resolve<PyExamPresetLibraryViewModel>()),
                () => new PyExamMyResultsPage(TestHost.Resolve<PyExamMyResultsViewModel>()),
                () => new PyExamExamReviewPage(TestHost.Resolve<PyExamExamReviewViewModel>()),
                () => new PyExamRevisionsPage(TestHost.Resolve<PyExamRevisionsViewModel>()),
                () => new PyExamRevisionPlayerPage(TestHost.Resolve<PyExamRevisionPlayerViewModel>()),
                () => new PyExamAdminPage(TestHost.Resolve<PyExamAdminViewModel>()),
                () => new PyExamExamsListPage(TestHost.Resolve<PyExamExamsListViewModel>()),
                () => new PyExamExamEditorPage(TestHost.Resolve<PyExamExamEditorViewModel>()),
                () => new PyExamExamManagePage(TestHost.Resolve<PyExamExamManageViewModel>()),
                () => new PyExamExamLeaguePage(TestHost.Resolve<PyExamExamLeagueViewModel>()),
                () => new PyExamSeasonPage(TestHost.Resolve<PyExamSeasonViewModel>()),
                () => new PyExamQuestionBankPage(TestHost.Resolve<PyExamQuestionBankViewModel>()),
            };
            foreach (var make in pages)
            {
                var page = make();
                await Shell.Current.Navigation.PushAsync(page);
                // Confirms each push really landed on the shell's stack before the next one.
                Assert.Same(page, TestHost.TopPage());
            }
            // Lets the loads that appearing starts finish and bind their results.
            await Task.Delay(500);
            // Distinct keeps a failure that repeats across pages or reloads from flooding the
            // report.
            Assert.True(failures.Count == 0, string.Join("\n", failures.Distinct()));
        }
        finally
        {
            BindingDiagnostics.BindingFailed -= OnFailed;
            // Leaves only the root page, since Shell.Current is shared by every test in the run.
            await Shell.Current.Navigation.PopToRootAsync();
        }
    }
}
