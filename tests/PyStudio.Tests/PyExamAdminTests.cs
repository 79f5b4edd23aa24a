/*
 * Drives the PyExam admin screens through the running app. Each test seeds classrooms, exams,
 * results or revisions with TestHost.PutAsync, opens screens by executing the view models' own
 * navigation commands, and checks both view model state and what TestHost.GetAsync reads back from
 * the stored paths. The helpers build on each other: OpenAdminAsync resets the stack and pushes
 * the admin page, OpenExamsListAsync goes through it, and OpenManageAsync goes through the list,
 * so each one leaves a known page on top. Random ids let a test pick out its own records with
 * Assert.Single even when a list holds others. Item cards come from the lists' own templates, so
 * their buttons and check boxes are tried with their real bindings.
 */
using MauiHost;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using PyStudio.Models;
using PyStudio.ViewModels;
using PyStudio.Views;

namespace PyStudio.Tests;

/// <summary>
/// The admin screens as an admin reaches them: the admin page first, every other screen opened by
/// the view models, on the app's shell. Data that the console or the web exam page would write is
/// written straight into the backend stand-in. Prompts and confirmations answer what
/// HeadlessPlatform is given.
/// </summary>
public class PyExamAdminTests
{
    /// <summary>
    /// Reading TestHost.App makes sure the app and its shell exist before a test body uses
    /// Shell.Current; the value itself is discarded.
    /// </summary>
    public PyExamAdminTests() => _ = TestHost.App;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and the first 10 of them are kept.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Fails the test unless the top page's binding context is exactly a T, and returns it already
    /// cast.
    /// </summary>
    private static T TopViewModel<T>() => Assert.IsType<T>(TestHost.TopPage().BindingContext);

    /// <summary>
    /// Depth-first walk that yields the element before each visual child's subtree, so OfType
    /// queries find controls at any depth in a page or card; children that are not Elements are
    /// skipped.
    /// </summary>
    private static IEnumerable<Element> Tree(Element element) =>
        new[] { element }.Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Tree));

    /// <summary>An item card of a list, made by the list's own template for the given item.</summary>
    private static View Card(CollectionView list, object item)
    {
        // CreateContent builds a new view from the DataTemplate rather than one the CollectionView
        // rendered, so setting BindingContext is what makes the card's bindings and command
        // parameters resolve to the item.
        var card = (View)list.ItemTemplate.CreateContent();
        card.BindingContext = item;
        return card;
    }

    /// <summary>Opens the admin page as the PyExam screen does; it loads when it appears.</summary>
    private static async Task<PyExamAdminViewModel> OpenAdminAsync()
    {
        // Popping to the root first means the admin page always lands on a fresh stack, whatever
        // an earlier test left pushed.
        await Shell.Current.Navigation.PopToRootAsync();
        var admin = TestHost.Resolve<PyExamAdminViewModel>();
        await Shell.Current.Navigation.PushAsync(new PyExamAdminPage(admin));
        Assert.IsType<PyExamAdminPage>(TestHost.TopPage());
        // The page starts its refresh when it appears, and this waits for that load to finish. The
        // null-forgiving operator relies on the refresh having already started; awaiting a null
        // task would throw.
        await admin.RefreshCommand.ExecutionTask!;
        return admin;
    }

    private static async Task<PyExamExamsListViewModel> OpenExamsListAsync()
    {
        // Awaits the navigation command, and then the list's own refresh that starts when its page
        // appears.
        await (await OpenAdminAsync()).OpenExamsCommand.ExecuteAsync(null);
        Assert.IsType<PyExamExamsListPage>(TestHost.TopPage());
        var list = TopViewModel<PyExamExamsListViewModel>();
        await list.RefreshCommand.ExecutionTask!;
        return list;
    }

    private static async Task<string> PutClassAsync(params string[] students)
    {
        // Yields "A" plus five uppercased hex digits, for example "3f9c1" becomes "A3F9C1", so
        // each class gets a six-character code.
        var code = "A" + NewId()[..5].ToUpperInvariant();
        // Member keys combine the name with the class code, so two classes can share student
        // names. A repeated name within one call makes ToDictionary throw. One challenge is always
        // written, which is why the admin list expects a challenge count of 1.
        await TestHost.PutAsync($"classrooms/{code}", new
        {
            info = new { name = "Class " + code, teacherUid = "teacher" },
            members = students.ToDictionary(s => "uid-" + s + code, s => new { name = s }),
            challenges = new { c1 = new { title = "first" } },
        });
        return code;
    }

    /// <summary>An exam as the editor writes it: an mcq (choice 1 right) and a code question ("42").</summary>
    private static async Task<string> PutExamAsync(string title, string scope)
    {
        var id = NewId();
        // Questions sit under public, and the correct choice and expected output sit only under
        // answerKey. With the key's zero-based index 1, the mcq answer "1" scores and "0" or "3"
        // does not, while the code answer must match "42".
        await TestHost.PutAsync($"pyexam_exams/{id}", new
        {
            @public = new
            {
                title, scope, passMark = 2, durationMinutes = 45, active = false, reviewOpen = false,
                questions = new object[] { new { type = "mcq", q = "pick", choices = new[] { "a", "b", "c", "d" } }, new { type = "code", q = "run", code = "print(6*7)" } },
            },
            answerKey = new object[] { new { correct = 1 }, new { answer = "42" } },
        });
        return id;
    }

    private static async Task<PyExamExamManageViewModel> OpenManageAsync(string examId)
    {
        var list = await OpenExamsListAsync();
        // The manage screen opens from the list item itself, so the exam must already appear in
        // the refreshed list.
        await list.OpenExamCommand.ExecuteAsync(Assert.Single(list.Exams, e => e.Id == examId));
        Assert.IsType<PyExamExamManagePage>(TestHost.TopPage());
        return TopViewModel<PyExamExamManageViewModel>();
    }

    [Fact]
    public async Task AdminListsClassesWithCountsAndExamsListShowsExams()
    {
        var code = await PutClassAsync("Sara", "Omar");
        var examId = await PutExamAsync("Listed exam", "class:" + code);
        // Writes one nested flag on its own, so the list must show this exam as active while
        // reviewOpen stays false.
        await TestHost.PutAsync($"pyexam_exams/{examId}/public/active", true);

        var admin = await OpenAdminAsync();
        var cls = Assert.Single(admin.Classes, c => c.Code == code);
        // Checks name, member count (two students) and challenge count in one tuple comparison.
        Assert.Equal(("Class " + code, 2, 1), (cls.Name, cls.MemberCount, cls.ChallengeCount));

        await admin.OpenExamsCommand.ExecuteAsync(null);
        var list = TopViewModel<PyExamExamsListViewModel>();
        await list.RefreshCommand.ExecutionTask!;
        var exam = Assert.Single(list.Exams, e => e.Id == examId);
        Assert.Equal(("Listed exam", "class:" + code, 2, true, false), (exam.Title, exam.Scope, exam.QuestionCount, exam.Active, exam.ReviewOpen));
    }

    [Fact]
    public async Task ExamEditorRefusesIncompleteInputThenCreatesTheExam()
    {
        var code = await PutClassAsync("Sara");
        var list = await OpenExamsListAsync();
        await list.CreateExamCommand.ExecuteAsync(null);
        var page = Assert.IsType<PyExamExamEditorPage>(TestHost.TopPage());
        var editor = (PyExamExamEditorViewModel)page.BindingContext;

        // A refusal must both set the given message and leave the question count unchanged.
        void AddRefused(string error)
        {
            var count = editor.Questions.Count;
            editor.AddQuestionCommand.Execute(null);
            Assert.Equal(error, editor.ErrorMessage);
            Assert.Equal(count, editor.Questions.Count);
        }

        // With the whole form blank, the missing question text is the first refusal.
        AddRefused("أدخل نص السؤال");
        (editor.QText, editor.QChoice1, editor.QChoice2, editor.QChoice3) = ("2 + 2 = ?", "3", "4", "5");
        // Three of the four choices are filled, so the choices check is reached next.
        AddRefused("أدخل كل الاختيارات الأربعة");
        editor.QChoice4 = "22";
        // Zero, five and a non-number all give the same range refusal, so the index has to parse
        // and fall within 1 to 4.
        foreach (var index in new[] { "0", "5", "two" })
        {
            editor.QCorrectIndexText = index;
            AddRefused("رقم الإجابة الصحيحة يجب أن يكون بين 1 و4");
        }
        // A one-based "2" is accepted and saved as the zero-based index 1, as the answerKey check
        // at the end shows.
        editor.QCorrectIndexText = "2";
        editor.AddQuestionCommand.Execute(null);
        // After a successful add the form clears its text and error and resets the index to "1".
        Assert.Equal(("", "", "1"), (editor.ErrorMessage, editor.QText, editor.QCorrectIndexText));
        (editor.QType, editor.QText, editor.QCode) = ("code", "What does it print?", "print(6*7)");
        // A code question without an expected output is refused even though text and code are set.
        AddRefused("أدخل الناتج المتوقع");
        editor.QAnswer = "42";
        editor.AddQuestionCommand.Execute(null);
        (editor.QText, editor.QAnswer) = ("Dropped", "x");
        // A third question is added only so that its card's remove button can be tried.
        editor.AddQuestionCommand.Execute(null);

        // The question list's own card removes its question.
        var questions = Tree(page).OfType<CollectionView>().Single();
        // The remove button carries its question as the command parameter, so running it drops
        // Questions[2] and keeps the other two in order.
        var remove = Tree(Card(questions, editor.Questions[2])).OfType<Button>().Single();
        remove.Command.Execute(remove.CommandParameter);
        Assert.Equal(new[] { "2 + 2 = ?", "What does it print?" }, editor.Questions.Select(q => q.Q));

        // A refused save must keep the editor on top rather than closing it.
        async Task SaveRefused(string error)
        {
            await editor.SaveExamCommand.ExecuteAsync(null);
            Assert.Equal(error, editor.ErrorMessage);
            Assert.Same(page, TestHost.TopPage());
        }

        // The title is checked first, while questions are already present.
        await SaveRefused("أدخل عنوان الامتحان");
        var title = "Editor exam " + NewId();
        editor.ExamTitle = title;
        // Leaving "all" scope with no class chosen is refused before anything is saved.
        editor.ScopeIsAll = false;
        await SaveRefused("اختر الفصل المستهدف");
        // The questions are cleared to reach the empty-list refusal and then restored from the
        // same drafts.
        var drafts = editor.Questions.ToList();
        editor.Questions.Clear();
        await SaveRefused("أضف سؤالاً واحداً على الأقل");
        foreach (var q in drafts) editor.Questions.Add(q);

        // The editor's class list loads in the background, so the test waits for the seeded class
        // before selecting it.
        await TestHost.Until(() => editor.Classes.Any(c => c.Code == code));
        editor.SelectedClass = editor.Classes.Single(c => c.Code == code);
        await editor.SaveExamCommand.ExecuteAsync(null);

        // Saved, the editor closes and the list shows the exam when it appears again.
        Assert.IsType<PyExamExamsListPage>(TestHost.TopPage());
        // Returning to the list starts its refresh again, and the test awaits that run.
        await list.RefreshCommand.ExecutionTask!;
        var exam = Assert.Single(list.Exams, e => e.Title == title);
        Assert.Equal(("class:" + code, 2, false), (exam.Scope, exam.QuestionCount, exam.Active));
        var stored = await TestHost.GetAsync($"pyexam_exams/{exam.Id}");
        // The test never sets the pass mark or duration, so the stored 2 and 45 are the editor's
        // own values.
        Assert.Equal((2, 45), (stored.GetProperty("public").GetProperty("passMark").GetInt32(), stored.GetProperty("public").GetProperty("durationMinutes").GetInt32()));
        Assert.Equal(1, stored.GetProperty("answerKey")[0].GetProperty("correct").GetInt32());
    }

    [Fact]
    public async Task ExamManageTogglesSavesWindowAndGeneratesLinks()
    {
        var code = await PutClassAsync("Sara", "Omar");
        var examId = await PutExamAsync("Managed exam", "class:" + code);
        var manage = await OpenManageAsync(examId);

        // Both flags start false in the seeded exam, so one toggle each turns them on.
        await manage.ToggleActiveCommand.ExecuteAsync(null);
        await manage.ToggleReviewCommand.ExecuteAsync(null);
        (manage.UseFixedWindow, manage.StartDate, manage.StartTime, manage.DurationText) = (true, new DateTime(2030, 1, 2), new TimeSpan(17, 0, 0), "30");
        await manage.SaveWindowCommand.ExecuteAsync(null);
        Assert.Equal(("", true, true), (manage.ErrorMessage, manage.Active, manage.ReviewOpen));

        var exam = Assert.Single((await OpenExamsListAsync()).Exams, e => e.Id == examId);
        // The expected start is that local time in Unix milliseconds; the end adds 30 × 60,000 =
        // 1,800,000 ms.
        var start = new DateTimeOffset(new DateTime(2030, 1, 2, 17, 0, 0, DateTimeKind.Local)).ToUnixTimeMilliseconds();
        Assert.Equal((true, true, start, start + 30 * 60_000), (exam.Active, exam.ReviewOpen, exam.StartAt, exam.EndAt));

        // Reopening shows the fixed-window choice loaded back from what was saved.
        manage = await OpenManageAsync(examId);
        Assert.True(manage.UseFixedWindow);
        // A second toggle turns the exam off again, and the stored flag is read back to confirm
        // the write.
        await manage.ToggleActiveCommand.ExecuteAsync(null);
        Assert.False(manage.Active);
        Assert.False((await TestHost.GetAsync($"pyexam_exams/{examId}/public/active")).GetBoolean());

        await manage.GenerateLinksCommand.ExecuteAsync(null);
        // One link per class member; names are sorted because the generation order is not checked.
        Assert.Equal(new[] { "Omar", "Sara" }, manage.Links.Select(l => l.Name).Order());
        Assert.All(manage.Links, l => Assert.Contains($"exam={examId}&code={l.Code}", l.Url));

        // Each link's card shows it and copies its address.
        var links = TestHost.TopPage().FindByName<CollectionView>("LinksList");
        var card = Card(links, manage.Links[0]);
        // The card's labels show exactly the name, then the URL.
        Assert.Equal(new[] { manage.Links[0].Name, manage.Links[0].Url }, Tree(card).OfType<Label>().Select(l => l.Text));
        var copy = Tree(card).OfType<Button>().Single();
        // The copy command is cast to IAsyncRelayCommand so the test can await the clipboard write
        // before reading it back.
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)copy.Command).ExecuteAsync(copy.CommandParameter);
        Assert.Equal(manage.Links[0].Url, await Clipboard.GetTextAsync());
    }

    [Fact]
    public async Task LeagueRanksResultsAndFinalizesIntoTheOnlySeason()
    {
        // Writing null clears every season, so the one created below is the only target for
        // finalizing.
        await TestHost.PutAsync("pyexam_seasons", null!);
        var examId = await PutExamAsync("League exam", "all");
        // Scored against the key, Sara's "1" and " 42 " (trimmed) give 2, Omar's "0" and "42" give
        // 1, and Lina's single wrong "3" gives 0, which yields ranks 1, 2 and 3.
        await TestHost.PutAsync($"pyexam_exams/{examId}/results", new
        {
            u1 = new { name = "Omar", answers = new[] { "0", "42" } },
            u2 = new { name = "Sara", answers = new[] { "1", " 42 " } },
            u3 = new { name = "Lina", answers = new[] { "3" } },
        });

        var admin = await OpenAdminAsync();
        await admin.OpenSeasonCommand.ExecuteAsync(null);
        Assert.IsType<PyExamSeasonPage>(TestHost.TopPage());
        var season = TopViewModel<PyExamSeasonViewModel>();
        // The season page loads in the background, so the test waits until it is no longer busy.
        await TestHost.Until(() => !season.IsBusy);
        Assert.Empty(season.Seasons);
        // A title of only spaces creates nothing.
        season.NewSeasonTitle = "   ";
        await season.CreateSeasonCommand.ExecuteAsync(null);
        Assert.Empty(season.Seasons);
        season.NewSeasonTitle = " Spring ";
        await season.CreateSeasonCommand.ExecuteAsync(null);
        var created = Assert.Single(season.Seasons);
        // The title is stored trimmed and the input box is cleared.
        Assert.Equal(("Spring", ""), (created.Title, season.NewSeasonTitle));

        var manage = await OpenManageAsync(examId);
        await manage.OpenLeagueCommand.ExecuteAsync(null);
        Assert.IsType<PyExamExamLeaguePage>(TestHost.TopPage());
        var league = TopViewModel<PyExamExamLeagueViewModel>();
        await TestHost.Until(() => !league.IsBusy);
        Assert.Equal(new[] { ("Sara", 2, 1), ("Omar", 1, 2), ("Lina", 0, 3) }, league.Results.Select(r => (r.Name, r.Score, r.Rank)));

        // With a single season, finalizing lands in it, and the success message names it.
        await league.FinalizeToSeasonCommand.ExecuteAsync(null);
        Assert.Contains("Spring", league.SuccessMessage);

        // The season page is still the same instance, so it shows nothing until a season is
        // selected and its rounds and standings load.
        Assert.False(season.HasSelectedSeason);
        await season.SelectSeasonCommand.ExecuteAsync(created);
        Assert.True(season.HasSelectedSeason);
        var round = Assert.Single(season.Rounds);
        Assert.Equal((1, examId, "دوري: League exam"), (round.RoundNumber, round.ExamId, round.Title));
        // Standings give 40, 35 and 30 points to ranks 1 to 3 of this round.
        Assert.Equal(new[] { ("Sara", 40, 1), ("Omar", 35, 2), ("Lina", 30, 3) }, season.Standings.Select(s => (s.Name, s.TotalPoints, s.Rank)));
    }

    [Fact]
    public async Task QuestionBankImportsSeedAddsDeletesAndSelects()
    {
        var admin = await OpenAdminAsync();
        await admin.OpenQuestionBankCommand.ExecuteAsync(null);
        var page = Assert.IsType<PyExamQuestionBankPage>(TestHost.TopPage());
        var bank = (PyExamQuestionBankViewModel)page.BindingContext;
        await TestHost.Until(() => !bank.IsBusy);

        await bank.ImportSeedCommand.ExecuteAsync(null);
        // The import reports six questions, succeeds and shows no error.
        Assert.Equal(("✓ تم استيراد 6 سؤال", true, false), (bank.SuccessMessage, bank.HasSuccess, bank.HasError));
        var seeded = bank.Questions.Where(q => q.Id.StartsWith("seed_")).ToList();
        Assert.Equal(new[] { "seed_python_01", "seed_python_02", "seed_python_03", "seed_trainings_01", "seed_trainings_02", "seed_trainings_03" }, seeded.Select(q => q.Id).Order());
        var loop = seeded.Single(q => q.Id == "seed_trainings_03");
        // A seeded code question keeps a multi-line expected output with "\n" separators.
        Assert.Equal(("code", "كود", "0\n1\n2"), (loop.Type, loop.TypeBadge, loop.Answer));

        // The form validates as the exam editor does (its other refusals are tried on the editor).
        var text = "Bank question " + NewId();
        (bank.QType, bank.QUnit, bank.QText) = ("code", "loops", text);
        await bank.AddQuestionCommand.ExecuteAsync(null);
        // The bank form's code question needs an expected output, as in the editor, and nothing is
        // added when it is missing.
        Assert.Equal(("أدخل الناتج المتوقع", true), (bank.ErrorMessage, bank.HasError));
        Assert.DoesNotContain(bank.Questions, q => q.Q == text);
        bank.QAnswer = "3";
        await bank.AddQuestionCommand.ExecuteAsync(null);
        var added = Assert.Single(bank.Questions, q => q.Q == text);
        // The added question keeps its type, unit and answer, and the form's text is cleared.
        Assert.Equal(("code", "loops", "3", false, ""), (added.Type, added.Unit, added.Answer, bank.HasError, bank.QText));
        Assert.NotEmpty(added.Id);

        // The bank's card: its check box selects, its button deletes.
        var list = Tree(page).OfType<CollectionView>().Single();
        var card = Card(list, added);
        Assert.Contains(text, Tree(card).OfType<Label>().Select(l => l.Text));
        // Ticking the card's box sets Selected on the item through its binding, and the bank's
        // count follows.
        Tree(card).OfType<CheckBox>().Single().IsChecked = true;
        Assert.Equal((true, 1, true), (added.Selected, bank.SelectedCount, bank.HasSelection));
        bank.ClearSelectionCommand.Execute(null);
        // Clearing the selection also unticks the card, so the check box binding works in both
        // directions.
        Assert.Equal((false, 0, false), (Tree(card).OfType<CheckBox>().Single().IsChecked, bank.SelectedCount, bank.HasSelection));
        bank.SelectAllCommand.Execute(null);
        // Select all covers every question in the bank, including the imported seeds.
        Assert.Equal((bank.Questions.Count, true), (bank.SelectedCount, bank.HasSelection));

        // An exam from the selection takes the title given at the prompt, then the selection clears.
        var examTitle = "From bank " + NewId();
        // The prompt returns this title. The finally block resets it so that later prompts in
        // other tests do not receive it.
        HeadlessPlatform.PromptAnswer = examTitle;
        try { await bank.CreateExamFromSelectionCommand.ExecuteAsync(null); }
        finally { HeadlessPlatform.PromptAnswer = null; }
        Assert.Contains(examTitle, bank.SuccessMessage);
        Assert.Equal((0, false), (bank.SelectedCount, bank.HasSelection));

        var delete = Tree(card).OfType<Button>().Single();
        // The card's delete button is bound to the bank's own command, and running it with the
        // card's parameter removes the question from the list and from its stored path.
        Assert.Same(bank.DeleteQuestionCommand, delete.Command);
        await bank.DeleteQuestionCommand.ExecuteAsync(delete.CommandParameter);
        Assert.DoesNotContain(added, bank.Questions);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await TestHost.GetAsync($"pyexam_qbank/{added.Id}")).ValueKind);
    }

    [Fact]
    public async Task RevisionsListActiveOnesAndOpenQuestionsInThePlayer()
    {
        // Two revisions share the same questions and differ only in their active flag.
        var (on, off) = (NewId(), NewId());
        var questions = new object[]
        {
            new { type = "mcq", unit = "u", q = "First?", choices = new[] { "a", "b", "c" }, correct = 2, exp = "because" },
            new { type = "code", unit = "u", q = "Second?", code = "print(1)", answer = "1" },
        };
        await TestHost.PutAsync($"pyexam_revisions/{on}", new { title = "Open revision", active = true, questions });
        await TestHost.PutAsync($"pyexam_revisions/{off}", new { title = "Hidden revision", active = false, questions });

        var admin = await OpenAdminAsync();
        await admin.OpenRevisionsCommand.ExecuteAsync(null);
        var revisions = TopViewModel<PyExamRevisionsViewModel>();
        await TestHost.Until(() => !revisions.IsBusy);
        // Only the active revision is listed, with both of its questions counted.
        var open = Assert.Single(revisions.Revisions, r => r.Id == on);
        Assert.Equal(2, open.QuestionCount);
        Assert.DoesNotContain(revisions.Revisions, r => r.Id == off);

        await revisions.OpenRevisionCommand.ExecuteAsync(open);
        Assert.IsType<PyExamRevisionPlayerPage>(TestHost.TopPage());
        var player = TopViewModel<PyExamRevisionPlayerViewModel>();
        Assert.Equal(("Open revision", "First?", "1 / 2", true), (player.Title, player.QuestionText, player.ProgressText, player.IsMcq));
        // correct = 2 is a zero-based index, so only the third choice is marked correct.
        Assert.Equal(new[] { false, false, true }, player.Choices.Select(c => c.IsCorrect));
        player.NextCommand.Execute(null);
        // Moving on shows the code question with its expected output, and no mcq view.
        Assert.Equal(("Second?", "1", false), (player.QuestionText, player.ExpectedAnswer, player.IsMcq));
    }
}
