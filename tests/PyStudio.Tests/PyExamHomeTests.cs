/*
 * Exercises the PyExam tab's student and teacher screens with view models resolved from per-user
 * service providers. NewUser switches TestHost to a new identity and builds a new container, so a
 * teacher and several students can act in one test; TestHost.UseIdentity switches back before
 * acting as an earlier user again. Setup goes through IPyExamService or IPyExamExamService, or
 * through direct writes, and then the tests run commands and compare bound properties, waiting
 * with TestHost.Until where loads finish in the background. InitializeAsync and DisposeAsync clear
 * the two saved joined-class preferences, and DisposeAsync also pops to the root, so the next test
 * starts unjoined with the shell reset.
 */
using CommunityToolkit.Mvvm.Input;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using PyStudio.ViewModels;
using PyStudio.Views;

namespace PyStudio.Tests;

/// <summary>
/// The PyExam tab and its student and teacher screens, through the view models as MauiProgram
/// makes them. Everything starts behind the subscription: no promo code, subscription or valid
/// teacher code is ever written.
/// </summary>
public class PyExamHomeTests : IAsyncLifetime
{
    /// <summary>
    /// Creates the app first, then forgets any class a previous test joined.
    /// </summary>
    public Task InitializeAsync()
    {
        _ = TestHost.App;
        ForgetClass();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pops whatever the test pushed and clears the joined class again, so the next test starts
    /// unjoined.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Shell.Current.Navigation.PopToRootAsync();
        ForgetClass();
    }

    /// <summary>
    /// These two preference keys hold the joined class code and name that the home view model
    /// reads.
    /// </summary>
    private static void ForgetClass()
    {
        Preferences.Remove("pyexam_joined_code");
        Preferences.Remove("pyexam_joined_name");
    }

    /// <summary>A new device signed in as a new user: the app's services and view models.</summary>
    private static async Task<IServiceProvider> NewUser()
    {
        // The identity is switched before the services are built, so the new container signs in as
        // that user.
        TestHost.NewIdentity();
        var services = TestHost.NewServices();
        // Getting a token confirms the sign-in finished before the services are used.
        Assert.NotNull(await services.GetRequiredService<IPyExamAuthService>().GetIdTokenAsync());
        return services;
    }

    /// <summary>
    /// Creates a class named "Python" with one challenge and returns its code together with the
    /// stored challenge, which carries the Id the challenge was saved under.
    /// </summary>
    private static async Task<(string Code, PyExamChallenge Challenge)> ClassWithChallenge(IServiceProvider teacher, string expected, int maxScore = 10)
    {
        var exam = teacher.GetRequiredService<IPyExamService>();
        var code = (await exam.CreateClassAsync("Python"))!;
        Assert.True(await exam.AddChallengeAsync(code, new PyExamChallenge { Title = "count", ExpectedOutput = expected, MaxScore = maxScore }));
        return (code, Assert.Single(await exam.GetChallengesAsync(code)));
    }

    /// <summary>The button of a list item as the page's own item template makes it.</summary>
    private static Button ItemButton(Page page, string list, object item, string text)
    {
        // Finds the list by x:Name and builds a fresh item view bound to the given item. Single
        // fails unless exactly one button has that text.
        var view = (View)((CollectionView)page.FindByName(list)).ItemTemplate.CreateContent();
        view.BindingContext = item;
        return view.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text);
    }

    [Fact]
    public async Task StudentJoinsWithTheClassCodeAndSeesAssignedChallengesWithBadges()
    {
        var teacher = (await NewUser()).GetRequiredService<IPyExamService>();
        var code = (await teacher.CreateClassAsync("Python A"))!;
        Assert.True(await teacher.AddChallengeAsync(code, new PyExamChallenge { Title = "one", ExpectedOutput = "1", Order = 0 }));
        Assert.True(await teacher.AddChallengeAsync(code, new PyExamChallenge { Title = "two", ExpectedOutput = "2", MaxScore = 5, Order = 1 }));

        var student = await NewUser();
        var home = student.GetRequiredService<PyExamViewModel>();
        // A code that no class in the test uses is refused, and the student stays unjoined.
        home.JoinCodeInput = "ZZZZZZ";
        home.JoinNameInput = "Sara";
        await home.JoinClassCommand.ExecuteAsync(null);
        Assert.Equal("كود الفصل غير صحيح", home.ErrorMessage);
        Assert.True(home.HasError);
        Assert.False(home.IsJoined);

        home.JoinCodeInput = code;
        await home.JoinClassCommand.ExecuteAsync(null);
        Assert.False(home.HasError);
        Assert.True(home.IsJoined);
        // A successful join shows the class name and clears both inputs.
        Assert.Equal(("Python A", "", ""), (home.JoinedClassName, home.JoinCodeInput, home.JoinNameInput));
        // Joining a class does not lift the subscription lock.
        Assert.True(home.ShowLocked);
        await TestHost.Until(() => home.AssignedChallenges.Count == 2, 5);
        // The first challenge sets no MaxScore and shows 10, the second shows its 5, and they
        // appear in the order given by Order.
        Assert.Equal(new[] { ("one", "10 د"), ("two", "5 د") }, home.AssignedChallenges.Select(c => (c.Title, c.ScoreBadge)));

        // A result the student already has shows on its challenge's badge.
        var first = home.AssignedChallenges[0].Id;
        // A failed score of 4 out of 10 becomes the first challenge's warning badge after Refresh
        // reloads.
        Assert.True(await student.GetRequiredService<IPyExamService>().SubmitResultAsync(code, first, "Sara", 4, false, "", "", true));
        home.Refresh();
        await TestHost.Until(() => home.AssignedChallenges.FirstOrDefault()?.ScoreBadge == "⚠️ 4/10", 5);
        // The second challenge has no result, so it keeps its plain score badge.
        Assert.Equal("5 د", home.AssignedChallenges[1].ScoreBadge);

        await home.OpenChallengeCommand.ExecuteAsync(home.AssignedChallenges[1]);
        var challenge = (PyExamChallengeViewModel)Assert.IsType<PyExamChallengePage>(TestHost.TopPage()).BindingContext;
        // Opening a challenge passes its title and its own maximum score to the challenge screen.
        Assert.Equal(("two", 5), (challenge.ChallengeTitle, challenge.MaxScore));
    }

    [Fact]
    public async Task ChallengeScoresFailingPartialAndCorrectProgramsAndSubmitsThem()
    {
        // The expected output has four lines, so each line matched is worth a quarter of the
        // score.
        var (code, challenge) = await ClassWithChallenge(await NewUser(), "1\n2\n3\n4");
        var student = await NewUser();
        var classroom = student.GetRequiredService<IPyExamService>();
        Assert.True((await classroom.JoinClassAsync(code, "Omar")).Ok);
        var vm = student.GetRequiredService<PyExamChallengeViewModel>();
        // Load must run before the first run, since it gives the view model the class code and
        // challenge that results are stored under.
        vm.Load(code, challenge);

        // Each run submits and then reads the stored score, pass flag and attempt count under this
        // device's uid.
        async Task<(int Score, bool Passed, int Attempts)> Run(string program)
        {
            vm.Code = program;
            await vm.RunAndSubmitCommand.ExecuteAsync(null);
            Assert.True(vm.HasResult);
            var stored = await TestHost.GetAsync($"classrooms/{code}/results/{classroom.DeviceUid}/{challenge.Id}");
            return (stored.GetProperty("score").GetInt32(), stored.GetProperty("passed").GetBoolean(), stored.GetProperty("attempts").GetInt32());
        }

        // A program that raises an error scores 0, and the first submission counts as attempt 1.
        Assert.Equal((0, false, 1), await Run("print(undefined_name)"));
        Assert.Equal("❌ الناتج غير مطابق للمتوقع. النتيجة: 0/10", vm.ResultMessage);
        Assert.Contains("NameError", vm.Output);

        // Three of four lines match: round(7.5) = 8.
        Assert.Equal((8, false, 2), await Run("for i in (1, 2, 3, 5):\n    print(i)"));
        Assert.Equal("⚠️ إجابة جزئية. النتيجة: 8/10", vm.ResultMessage);
        Assert.False(vm.LastRunPassed);

        Assert.Equal((10, true, 3), await Run("for i in range(1, 5):\n    print(i)"));
        Assert.Equal("✅ صحيح بالكامل! النتيجة: 10/10", vm.ResultMessage);
        Assert.True(vm.LastRunPassed);
        // The output is trimmed and its line endings normalized before it is compared.
        Assert.Equal("1\n2\n3\n4", vm.Output.Trim().ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task LeaderboardMyResultsAndExamReviewShowWhatTheServicesReturn()
    {
        var teacherServices = await NewUser();
        var (code, challenge) = await ClassWithChallenge(teacherServices, "1");
        // The teacher identity is kept so the test can act as the teacher again after the students
        // sign in.
        var teacherIdentity = TestHost.CurrentIdentity();

        var omar = (await NewUser()).GetRequiredService<IPyExamService>();
        Assert.True((await omar.JoinClassAsync(code, "Omar")).Ok);
        Assert.True(await omar.SubmitResultAsync(code, challenge.Id, "Omar", 3, false, "", "", true));
        var saraServices = await NewUser();
        var sara = saraServices.GetRequiredService<IPyExamService>();
        var saraIdentity = TestHost.CurrentIdentity();
        // Sara's uid is the key the exam results are written under further down.
        var saraUid = sara.DeviceUid;
        Assert.True((await sara.JoinClassAsync(code, "Sara")).Ok);
        Assert.True(await sara.SubmitResultAsync(code, challenge.Id, "Sara", 10, true, "", "", true));

        var leaderboard = saraServices.GetRequiredService<PyExamLeaderboardViewModel>();
        leaderboard.Load(code, "Python");
        await TestHost.Until(() => leaderboard.Students.Count == 2, 5);
        Assert.Equal("ترتيب «Python»", leaderboard.Title);
        // Ranking is by total score; SolvedCount is 1 only for Sara's passing result.
        Assert.Equal(new[] { (1, "Sara", 10, 1), (2, "Omar", 3, 0) }, leaderboard.Students.Select(s => (s.Rank, s.Name, s.TotalScore, s.SolvedCount)));

        // The teacher's two exams for the class; the web exam page stores Sara's answers.
        TestHost.UseIdentity(teacherIdentity);
        var exams = teacherServices.GetRequiredService<IPyExamExamService>();
        var questions = new List<PyExamQuestionDraft>
        {
            new() { Type = "mcq", Q = "q1", Choices = ["a", "b", "c", "d"], Correct = 2, Exp = "why" },
            new() { Type = "code", Q = "q2", Code = "print(6*7)", Answer = "42" },
        };
        // Both exams use the same two questions. Correct = 2 is the zero-based index of "c", and
        // the code question expects "42".
        var open = (await exams.CreateExamAsync("Open", "class:" + code, 1, 30, questions))!;
        var closed = (await exams.CreateExamAsync("Closed", "class:" + code, 1, 30, questions))!;
        foreach (var exam in new[] { open, closed })
        {
            // Each exam gets one link per class member, two here.
            Assert.Equal(2, (await exams.GenerateStudentLinksAsync(exam, "class:" + code)).Count);
            // For both exams, Sara's "2" picks the right choice and "41" misses the expected "42",
            // so she scores 1 of 2.
            await TestHost.PutAsync($"pyexam_exams/{exam}/results/{saraUid}", new { name = "Sara", classCode = code, answers = new[] { "2", "41" } });
        }
        // Only the "Open" exam has its review opened; "Closed" keeps the default.
        Assert.True(await exams.SetReviewOpenAsync(open, true));

        TestHost.UseIdentity(saraIdentity);
        var results = saraServices.GetRequiredService<PyExamMyResultsViewModel>();
        await TestHost.Until(() => results.Exams.Count == 2, 5);
        // The tuples are sorted so the check does not depend on load order; "Closed" sorts first.
        Assert.Equal(new[] { ("Closed", "بانتظار فتح المراجعة"), ("Open", "المراجعة متاحة") },
            results.Exams.Select(e => (e.Title, e.StatusText)).Order());

        await results.OpenReviewCommand.ExecuteAsync(results.Exams.Single(e => e.Title == "Open"));
        var review = (PyExamExamReviewViewModel)Assert.IsType<PyExamExamReviewPage>(TestHost.TopPage()).BindingContext;
        Assert.Equal(("Open", "نتيجتك: 1 من 2", false), (review.Title, review.ScoreText, review.IsEmpty));
        // Each row shows the chosen text, so index "2" appears as "c". The code row has no
        // explanation, so Exp is empty.
        Assert.Equal(new[] { (1, "✅", "c", "c", "why"), (2, "❌", "41", "42", "") },
            review.Rows.Select(r => (r.Number, r.Mark, r.MyAnswer, r.CorrectAnswer, r.Exp)));

        // A closed review is refused with an alert: nothing opens.
        var depth = Shell.Current.Navigation.NavigationStack.Count;
        await results.OpenReviewCommand.ExecuteAsync(results.Exams.Single(e => e.Title == "Closed"));
        // The refusal is shown as an alert, and the stack depth stays the same.
        Assert.StartsWith("المراجعة مغلقة", HeadlessPlatform.LastDialog);
        Assert.Equal(depth, Shell.Current.Navigation.NavigationStack.Count);
    }

    [Fact]
    public async Task ClassDashboardAddsChallengesAndThePresetLibrary()
    {
        var teacher = await NewUser();
        var code = (await teacher.GetRequiredService<IPyExamService>().CreateClassAsync("Python C"))!;
        var dashboard = teacher.GetRequiredService<PyExamClassDashboardViewModel>();
        dashboard.Load(code, "Python C");
        await TestHost.Until(() => !dashboard.IsBusy, 5);

        // A title of only spaces and an output of only a newline give the same refusal, so both
        // fields are trimmed before the check.
        foreach (var (title, expected) in new[] { (" ", "3"), ("Sum", "\n") })
        {
            (dashboard.NewTitle, dashboard.NewExpectedOutput) = (title, expected);
            await dashboard.AddChallengeCommand.ExecuteAsync(null);
            Assert.Equal("أدخل عنوان التحدي والمخرج المتوقع", dashboard.ErrorMessage);
            Assert.False(dashboard.HasSuccess);
        }
        Assert.Empty(dashboard.Challenges);

        (dashboard.NewTitle, dashboard.NewExpectedOutput, dashboard.NewMaxScoreText) = (" Sum ", "3", "15");
        await dashboard.AddChallengeCommand.ExecuteAsync(null);
        Assert.Equal(("✓ تمت إضافة التحدي", false), (dashboard.SuccessMessage, dashboard.HasError));
        Assert.Equal(("Sum", "3", 15), dashboard.Challenges.Select(c => (c.Title, c.ExpectedOutput, c.MaxScore)).Single());
        // After adding, the form clears and its maximum score goes back to "10".
        Assert.Equal(("", "", "10"), (dashboard.NewTitle, dashboard.NewExpectedOutput, dashboard.NewMaxScoreText));

        // One preset through the page's own ➕, then the rest with "add all": none twice.
        await dashboard.OpenPresetLibraryCommand.ExecuteAsync(null);
        var page = Assert.IsType<PyExamPresetLibraryPage>(TestHost.TopPage());
        var library = (PyExamPresetLibraryViewModel)page.BindingContext;
        // The library lists 50 presets.
        Assert.Equal(50, library.Presets.Count);
        var plus = ItemButton(page, "PresetsList", library.Presets[0], "➕");
        // The ➕ button's parameter is its preset, so only the first is marked added.
        await ((IAsyncRelayCommand)plus.Command).ExecuteAsync(plus.CommandParameter);
        Assert.True(library.Presets[0].Added);
        Assert.False(library.Presets[1].Added);
        await library.AddAllCommand.ExecuteAsync(null);
        Assert.All(library.Presets, p => Assert.True(p.Added));

        await dashboard.RefreshCommand.ExecuteAsync(null);
        // 51 is the one manual challenge plus the 50 presets; 51 distinct titles show that add all
        // did not add the first preset a second time.
        Assert.Equal(51, dashboard.Challenges.Count);
        Assert.Equal(51, dashboard.Challenges.Select(c => c.Title).Distinct().Count());
    }

    [Fact]
    public async Task ChallengeReviewListsSubmissionsAndSavesAScoreButNotANegativeOne()
    {
        var teacher = await NewUser();
        // The maximum score is 8, so a saved score of 8 counts as passed.
        var (code, challenge) = await ClassWithChallenge(teacher, "1", maxScore: 8);
        var teacherIdentity = TestHost.CurrentIdentity();
        var student = (await NewUser()).GetRequiredService<IPyExamService>();
        Assert.True((await student.JoinClassAsync(code, "Sara")).Ok);
        Assert.True(await student.SubmitResultAsync(code, challenge.Id, "Sara", 5, false, "print(2)", "2", true));

        TestHost.UseIdentity(teacherIdentity);
        var dashboard = teacher.GetRequiredService<PyExamClassDashboardViewModel>();
        dashboard.Load(code, "Python");
        await TestHost.Until(() => !dashboard.IsBusy, 5);
        await dashboard.OpenChallengeReviewCommand.ExecuteAsync(dashboard.Challenges.Single());
        var page = Assert.IsType<PyExamChallengeReviewPage>(TestHost.TopPage());
        var review = (PyExamChallengeReviewViewModel)page.BindingContext;
        await TestHost.Until(() => review.Submissions.Count == 1, 5);
        var sub = review.Submissions[0];
        // The edit box starts with the stored score, and the submitted code is shown alongside it.
        Assert.Equal(("Sara", 5, "5", "print(2)"), (sub.Name, sub.Score, sub.EditScoreText, sub.SubmittedCode));

        var save = ItemButton(page, "SubsList", sub, "حفظ التقدير");
        // A negative score is refused with a status message, and the saved score stays 5.
        sub.EditScoreText = "-1";
        await ((IAsyncRelayCommand)save.Command).ExecuteAsync(save.CommandParameter);
        Assert.Equal(("أدخل درجة صحيحة", 5), (review.StatusMessage, sub.Score));

        sub.EditScoreText = "8";
        await ((IAsyncRelayCommand)save.Command).ExecuteAsync(save.CommandParameter);
        // Saving 8 marks the submission passed in the view and in the stored result.
        Assert.Equal((8, true), (sub.Score, sub.Passed));
        var stored = await TestHost.GetAsync($"classrooms/{code}/results/{sub.Uid}/{challenge.Id}");
        Assert.Equal((8, true), (stored.GetProperty("score").GetInt32(), stored.GetProperty("passed").GetBoolean()));
    }

    [Fact]
    public async Task RevisionPlayerRevealsTheRightChoiceAndStopsAtTheEnds()
    {
        var services = await NewUser();
        var revision = (await services.GetRequiredService<IPyExamExamService>().CreateRevisionAsync("Loops",
        [
            new PyExamBankQuestion { Type = "mcq", Unit = "u1", Q = "q1", Choices = ["a", "b", "c"], Correct = 1, Exp = "b it is" },
            new PyExamBankQuestion { Type = "code", Unit = "u2", Q = "q2", Code = "print(6*7)", Answer = "42", Exp = "6 times 7" },
        ]))!;
        var player = services.GetRequiredService<PyExamRevisionPlayerViewModel>();
        // The player starts at the first question, a multiple-choice one.
        await player.LoadAsync(revision, "Loops");
        Assert.Equal(("1 / 2", "u1", "q1", true), (player.ProgressText, player.Unit, player.QuestionText, player.IsMcq));
        // Going back from the first question keeps the player where it is.
        player.PreviousCommand.Execute(null);
        Assert.Equal("1 / 2", player.ProgressText);

        // Correct = 1 makes Choices[1] the right one; Choices[2] and Choices[0] are wrong.
        var (wrong, right, other) = (player.Choices[2], player.Choices[1], player.Choices[0]);
        Assert.False(right.ShowCorrect);
        // Picking a wrong choice reveals the answer: the pick is marked wrong and the right choice
        // is marked correct.
        player.PickChoiceCommand.Execute(wrong);
        Assert.True(player.Revealed);
        Assert.Equal((true, false), (wrong.ShowWrong, wrong.ShowCorrect));
        Assert.Equal((true, false), (right.ShowCorrect, right.ShowWrong));
        // Only the first pick counts.
        player.PickChoiceCommand.Execute(other);
        Assert.False(other.Picked);

        player.NextCommand.Execute(null);
        // The second Next has no effect because the player is already on the last question.
        player.NextCommand.Execute(null);
        // Moving to a new question clears Revealed, and a code question has no choices.
        Assert.Equal(("2 / 2", false, false, "print(6*7)"), (player.ProgressText, player.IsMcq, player.Revealed, player.QuestionCode));
        Assert.Empty(player.Choices);
        // Reveal on a code question shows its expected output and explanation.
        player.RevealCommand.Execute(null);
        Assert.Equal((true, "42", "6 times 7"), (player.Revealed, player.ExpectedAnswer, player.Explanation));

        player.PreviousCommand.Execute(null);
        // Going back hides the answer again, and the multiple-choice question shows no earlier
        // pick.
        Assert.Equal(("1 / 2", false), (player.ProgressText, player.Revealed));
        Assert.DoesNotContain(player.Choices, c => c.Picked || c.ShowCorrect);
    }

    [Fact]
    public async Task TeacherActivationRefusesUnknownInactiveAndExpiredCodes()
    {
        // Eight uppercase hex digits keep this test's codes separate from any others.
        var suffix = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        await TestHost.PutAsync($"teacher_codes/OFF{suffix}", new { active = false });
        // This code is active, but its expiry has already passed.
        await TestHost.PutAsync($"teacher_codes/OLD{suffix}", new { active = true, expiry = "2020-01-01T00:00:00Z" });
        var home = (await NewUser()).GetRequiredService<PyExamViewModel>();

        foreach (var (input, message) in new[]
                 {
                     ("NONE" + suffix, "الكود غير صحيح"),
                     (" off" + suffix.ToLowerInvariant(), "هذا الكود غير مُفعَّل"),
                     ("OLD" + suffix, "انتهت صلاحية هذا الكود"),
                 })
        {
            home.TeacherCodeInput = input;
            await home.ActivateTeacherCommand.ExecuteAsync(null);
            Assert.Equal(message, home.ErrorMessage);
            // After a refusal the typed input is left as it was, and teacher mode stays off.
            Assert.Equal(input, home.TeacherCodeInput);
            Assert.False(home.IsTeacher);
        }
        Assert.False(home.ShowTeacherHome);
    }

    [Fact]
    public async Task LockedPageHasNoPlansWithTheBillingStandInAndRefusesAnUnknownPromoCode()
    {
        var home = (await NewUser()).GetRequiredService<PyExamViewModel>();
        // The plans load in the background; a non-empty message means loading has finished without
        // plans.
        await TestHost.Until(() => home.NoPlansMessage != "", 5);
        Assert.StartsWith("الاشتراك متاح فقط عند تثبيت التطبيق من Google Play", home.NoPlansMessage);
        Assert.Equal((true, true, false, 0), (home.ShowLocked, home.HasNoPlans, home.HasAccess, home.Plans.Count));

        const string unavailable = "متجر Google Play غير متاح على هذا الجهاز.";
        await home.BuyCommand.ExecuteAsync(new PyExamPlan { ProductId = "pyexam_monthly" });
        // Buying without the store gives the unavailable message and leaves IsPurchasing false.
        Assert.Equal((unavailable, false), (home.ErrorMessage, home.IsPurchasing));
        home.ErrorMessage = "";
        await home.RestorePurchasesCommand.ExecuteAsync(null);
        // Restore gives the same message and grants no subscription.
        Assert.Equal((unavailable, false), (home.ErrorMessage, home.HasPlaySubscription));

        home.PromoCodeInput = "no-such-code";
        await home.RedeemPromoCommand.ExecuteAsync(null);
        // An unknown promo code is reported in PromoMessage rather than ErrorMessage.
        Assert.Equal(("الكود غير صحيح", true, ""), (home.PromoMessage, home.HasPromoMessage, home.ErrorMessage));
        Assert.Equal(("no-such-code", false), (home.PromoCodeInput, home.HasAccess));
        // The input is kept, no access is granted, and the locked view stays shown.
        Assert.True(home.ShowLocked);
    }
}
