/*
 * Tests the exam service together with the classroom service against TestHost's backend. Each
 * NewDevice gives a new identity whose auth service both services share. The first test sets up a
 * class with two students and an exam whose answers live in a separate key. It then issues student
 * links, grades results written to the backend as the web exam page would, sets window and flags,
 * runs a student's review and deletes the exam. The second test covers seasons, rounds and points
 * from finalized rounds, and the third covers the question bank, seed import, and exams and
 * revisions built from the bank.
 */
using System.Text.Json;
using PyStudio.Models;
using PyStudio.Services;

namespace PyStudio.Tests;

public class ExamServiceTests
{
    public ExamServiceTests() => _ = TestHost.Backend;

    /// <summary>
    /// A four-choice question where correct is a choice index; the "why " + q explanation lets a
    /// review row be matched to its question.
    /// </summary>
    private static PyExamQuestionDraft Mcq(string q, int correct) =>
        new() { Type = "mcq", Unit = "u1", Q = q, Choices = ["a", "b", "c", "d"], Correct = correct, Exp = "why " + q };

    /// <summary>
    /// A code question with fixed code and an expected output as text.
    /// </summary>
    private static PyExamQuestionDraft CodeQuestion(string q, string answer) =>
        new() { Type = "code", Unit = "u2", Q = q, Code = "print(6*7)", Answer = answer, Exp = "why " + q };

    private static (PyExamService Classroom, PyExamExamService Exams) NewDevice()
    {
        TestHost.NewIdentity();
        var auth = new PyExamAuthService();
        // Both services share one auth service, so they act as the same device.
        return (new PyExamService(auth), new PyExamExamService(auth));
    }

    [Fact]
    public async Task ExamKeyLinksGradingReviewFlagsAndDelete()
    {
        var (teacher, _) = NewDevice();
        var classCode = (await teacher.CreateClassAsync("Exam class"))!;
        var (omar, _) = NewDevice();
        Assert.True((await omar.JoinClassAsync(classCode, "عمر بن علي")).Ok);
        var omarUid = omar.DeviceUid!;
        var (sara, saraExams) = NewDevice();
        Assert.True((await sara.JoinClassAsync(classCode, "Sara")).Ok);
        var saraUid = sara.DeviceUid!;
        // Sara's identity is saved so the test can act as her again later.
        var saraIdentity = TestHost.CurrentIdentity();

        // The exam is created by yet another device, not by the class teacher.
        var (_, exams) = NewDevice();
        var examId = await exams.CreateExamAsync("Midterm", "class:" + classCode, 1, 30, [Mcq("q1", 2), CodeQuestion("q2", "42")]);
        Assert.NotNull(examId);
        // An exam with no questions is refused with null.
        Assert.Null(await exams.CreateExamAsync("Empty", "all", 1, 30, []));

        // Students read the public node: it holds no answers; the key is its own node.
        var pub = await TestHost.GetAsync($"pyexam_exams/{examId}/public");
        // A new exam starts inactive.
        Assert.False(pub.GetProperty("active").GetBoolean());
        foreach (var q in pub.GetProperty("questions").EnumerateArray())
        {
            Assert.False(q.TryGetProperty("correct", out _));
            Assert.False(q.TryGetProperty("answer", out _));
        }
        // The answer key is an array by question index: a choice index for multiple choice, an
        // answer string for code questions.
        var key = await TestHost.GetAsync($"pyexam_exams/{examId}/answerKey");
        Assert.Equal(2, key[0].GetProperty("correct").GetInt32());
        Assert.Equal("42", key[1].GetProperty("answer").GetString());

        var links = await exams.GenerateStudentLinksAsync(examId!, "class:" + classCode);
        Assert.Equal(2, links.Count);
        // Each code is six characters from an alphabet without I, L, O, 0 and 1.
        Assert.All(links, l => Assert.Matches("^[A-HJKMNP-Z2-9]{6}$", l.Code));
        var omarLink = Assert.Single(links, l => l.Name == "عمر بن علي");
        Assert.Equal(classCode, omarLink.ClassCode);
        // The URL carries the exam id, the code, the student's uid and the escaped name.
        Assert.EndsWith($"?exam={examId}&code={omarLink.Code}&uid={omarUid}&name={Uri.EscapeDataString("عمر بن علي")}", omarLink.Url);
        // Each code's node maps back to the uid of the student it was issued to.
        Assert.Equal(saraUid, (await TestHost.GetAsync($"pyexam_exams/{examId}/codes/{links.Single(l => l.Name == "Sara").Code}")).GetProperty("uid").GetString());

        // The web exam page saves each student's answers under results.
        await TestHost.PutAsync($"pyexam_exams/{examId}/results/{saraUid}", new { name = "Sara", classCode, answers = new[] { "2", " 42 " } });
        await TestHost.PutAsync($"pyexam_exams/{examId}/results/{omarUid}", new { name = "عمر بن علي", classCode, answers = new[] { "1" } });
        // Sara's "2" matches choice 2 and " 42 " matches "42" once trimmed, giving 2 of 2 and rank
        // 1. Omar's "1" is wrong and his second answer is missing, giving 0 of 2 and rank 2.
        var graded = await exams.GetExamResultsGradedAsync(examId!);
        Assert.Equal(new[] { ("Sara", 2, 2, 1), ("عمر بن علي", 0, 2, 2) }, graded.Select(r => (r.Name, r.Score, r.Total, r.Rank)));

        // StartAt is stored as Unix milliseconds, and EndAt is 30 minutes later, 1,800,000 ms
        // after it.
        var start = new DateTime(2030, 1, 2, 15, 0, 0, DateTimeKind.Utc);
        Assert.True(await exams.SetWindowAsync(examId!, start, start.AddMinutes(30), 30));
        Assert.True(await exams.SetActiveAsync(examId!, true));
        Assert.True(await exams.SetReviewOpenAsync(examId!, true));
        var summary = Assert.Single(await exams.GetExamsAsync(), e => e.Id == examId);
        Assert.Equal(("Midterm", "class:" + classCode, true, true, 2), (summary.Title, summary.Scope, summary.Active, summary.ReviewOpen, summary.QuestionCount));
        Assert.Equal(new DateTimeOffset(start).ToUnixTimeMilliseconds(), summary.StartAt);
        Assert.Equal(summary.StartAt + 30 * 60_000, summary.EndAt);
        // Passing null for both times clears the window, so StartAt reads back null.
        Assert.True(await exams.SetWindowAsync(examId!, null, null, 45));
        summary = Assert.Single(await exams.GetExamsAsync(), e => e.Id == examId);
        Assert.Null(summary.StartAt);

        // The student sees the exam listed and reviews her own answers against the key.
        TestHost.UseIdentity(saraIdentity);
        // A new service is built after switching identity so that it acts as Sara.
        saraExams = new PyExamExamService(new PyExamAuthService());
        var entry = Assert.Single(await saraExams.GetMyExamsAsync());
        // Submitted is true because a results node exists under her uid.
        Assert.Equal(("Midterm", true, true), (entry.Title, entry.ReviewOpen, entry.Submitted));
        var (rows, score, total) = await saraExams.GetMyExamReviewAsync(examId!);
        Assert.Equal((2, 2), (score, total));
        // Her stored answer "2" shows as the choice text "c", the index-2 entry of a, b, c, d.
        Assert.Equal(("c", "c", true, "why q1"), (rows[0].MyAnswer, rows[0].CorrectAnswer, rows[0].IsCorrect, rows[0].Exp));
        Assert.Equal(("print(6*7)", "42"), (rows[1].Code, rows[1].CorrectAnswer));

        Assert.True(await exams.DeleteExamAsync(examId!));
        Assert.DoesNotContain(await exams.GetExamsAsync(), e => e.Id == examId);
        // Once the exam is deleted it also leaves the student's list.
        Assert.Empty(await saraExams.GetMyExamsAsync());
    }

    [Fact]
    public async Task SeasonRoundsAndFinalizedPoints()
    {
        var (_, exams) = NewDevice();
        // The only question's correct index is 0, so First's "0" scores and Second's "3" does not.
        var examId = (await exams.CreateExamAsync("Round", "all", 1, 20, [Mcq("q", 0)]))!;
        await TestHost.PutAsync($"pyexam_exams/{examId}/results/u-first", new { name = "First", answers = new[] { "0" } });
        await TestHost.PutAsync($"pyexam_exams/{examId}/results/u-second", new { name = "Second", answers = new[] { "3" } });

        var seasonId = (await exams.CreateSeasonAsync("2026"))!;
        Assert.Contains(await exams.GetSeasonsAsync(), s => s.Id == seasonId && s.Title == "2026");
        // Rounds are numbered in the order they are added, and round 2 is stored under rounds/r2.
        Assert.True(await exams.AddRoundAsync(seasonId, "other-exam", "Warm-up"));
        Assert.True(await exams.AddRoundAsync(seasonId, examId, "Round"));
        var rounds = await exams.GetSeasonRoundsAsync(seasonId);
        Assert.Equal(new[] { (1, "other-exam"), (2, examId) }, rounds.Select(r => (r.RoundNumber, r.ExamId)));
        Assert.Equal(JsonValueKind.Object, (await TestHost.GetAsync($"pyexam_seasons/{seasonId}/rounds/r2")).ValueKind);

        // Finalizing the same exam again recomputes the points instead of adding them twice.
        Assert.True(await exams.FinalizeRoundAsync(seasonId, examId));
        Assert.True(await exams.FinalizeRoundAsync(seasonId, examId));
        var standings = await exams.GetSeasonStandingsAsync(seasonId);
        // First has 40 points and rank 1, Second has 35 and rank 2, and each shows one round
        // played even though the round was finalized twice.
        Assert.Equal(new[] { ("First", 40, 1, 1), ("Second", 35, 1, 2) }, standings.Select(s => (s.Name, s.TotalPoints, s.RoundsPlayed, s.Rank)));

        // A result the grading can't read fails the round instead of awarding points from the others.
        await TestHost.PutAsync($"pyexam_exams/{examId}/results/u-third", new { name = "Third", answers = "0" });
        // Here answers is a string, not an array.
        Assert.False(await exams.FinalizeRoundAsync(seasonId, examId));

        Assert.True(await exams.DeleteSeasonAsync(seasonId));
        Assert.DoesNotContain(await exams.GetSeasonsAsync(), s => s.Id == seasonId);
    }

    [Fact]
    public async Task QuestionBankSeedImportExamFromBankAndRevisions()
    {
        var (_, exams) = NewDevice();
        var question = new PyExamBankQuestion { Type = "mcq", Unit = "loops", Q = "bank question", Choices = ["1", "2"], Correct = 1, Exp = "e" };
        Assert.True(await exams.AddBankQuestionAsync(question));
        var stored = Assert.Single(await exams.GetBankQuestionsAsync(), q => q.Q == "bank question");
        Assert.Equal(("mcq", "loops", 1, "e"), (stored.Type, stored.Unit, stored.Correct, stored.Exp));
        Assert.Equal(new[] { "1", "2" }, stored.Choices);
        Assert.True(await exams.DeleteBankQuestionAsync(stored.Id));
        Assert.DoesNotContain(await exams.GetBankQuestionsAsync(), q => q.Q == "bank question");

        // The bundled seed file, two sources; importing twice replaces rather than duplicates.
        Assert.Equal(6, (await exams.ImportSeedQuestionsAsync()).Added);
        var (added, reason) = await exams.ImportSeedQuestionsAsync();
        Assert.Equal(6, added);
        Assert.Contains("6", reason);
        var bank = await exams.GetBankQuestionsAsync();
        // Seed ids take the form seed_<source>_NN, compared after sorting.
        Assert.Equal(new[] { "seed_python_01", "seed_python_02", "seed_python_03", "seed_trainings_01", "seed_trainings_02", "seed_trainings_03" }, bank.Select(q => q.Id).Where(id => id.StartsWith("seed_")).Order());
        var seeded = bank.Where(q => q.Id.StartsWith("seed_")).OrderBy(q => q.Id).ToList();

        var fromBank = await exams.CreateExamFromBankAsync("From bank", "all", 2, 45, seeded);
        var key = await TestHost.GetAsync($"pyexam_exams/{fromBank}/answerKey");
        Assert.Equal(6, key.GetArrayLength());
        // The key copies each bank question's answer, so entry 1 (seed_python_02) is "ababab".
        Assert.Equal("ababab", key[1].GetProperty("answer").GetString());

        var revisionId = (await exams.CreateRevisionAsync("Loops review", seeded))!;
        var revision = Assert.Single(await exams.GetRevisionsAsync(), r => r.Id == revisionId);
        Assert.Equal(("Loops review", true, 6), (revision.Title, revision.Active, revision.QuestionCount));
        var revisionQuestions = await exams.GetRevisionQuestionsAsync(revisionId);
        // A revision keeps the order, text and code of the questions and, unlike an exam's public
        // node, their answers.
        Assert.Equal(seeded.Select(q => (q.Q, q.Code)), revisionQuestions.Select(q => (q.Q, q.Code)));
        Assert.Equal("ababab", revisionQuestions[1].Answer);
        Assert.True(await exams.DeleteRevisionAsync(revisionId));
        Assert.DoesNotContain(await exams.GetRevisionsAsync(), r => r.Id == revisionId);
    }
}
