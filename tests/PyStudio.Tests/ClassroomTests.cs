/*
 * Runs the classroom service end to end against TestHost's backend, with each device made by
 * NewDevice as a fresh identity. In the first test a teacher creates a class and adds challenges,
 * and students join by code and submit results. The teacher then reads the report, overrides a
 * score, removes a student and deletes the class. Class codes, challenge ids and device uids carry
 * forward from step to step, so the steps must run in this order. The second test shows that the
 * admin flag follows the admins node in the backend.
 */
using System.Text.Json;
using PyStudio.Models;
using PyStudio.Services;

namespace PyStudio.Tests;

public class ClassroomTests
{
    /// <summary>
    /// Reads TestHost.Backend only for its side effect, before any test body runs; the value is
    /// discarded.
    /// </summary>
    public ClassroomTests() => _ = TestHost.Backend;

    /// <summary>
    /// NewIdentity runs before the services are built, so each call acts as a separate device with
    /// its own DeviceUid.
    /// </summary>
    private static PyExamService NewDevice()
    {
        TestHost.NewIdentity();
        return new PyExamService(new PyExamAuthService());
    }

    [Fact]
    public async Task TeacherClassStudentJoinChallengesResultsAndReport()
    {
        var teacher = NewDevice();
        // The padded name is stored trimmed, as the check on "Python 1" shows, and the code has
        // six characters.
        var code = await teacher.CreateClassAsync("  Python 1 ");
        Assert.NotNull(code);
        Assert.Equal(6, code!.Length);
        Assert.Contains(teacher.GetMyClasses(), c => c.Code == code && c.Name == "Python 1");
        // A one-character class name gives null instead of a code.
        Assert.Null(await teacher.CreateClassAsync("x"));

        // Challenges come back in their order, whatever order they were added in.
        Assert.True(await teacher.AddChallengeAsync(code, new PyExamChallenge { Title = "second", ExpectedOutput = "2", Order = 2 }));
        Assert.True(await teacher.AddChallengeAsync(code, new PyExamChallenge { Title = "first", ExpectedOutput = "1", Order = 1 }));
        // Order 2 was added before Order 1, yet the challenges come back sorted by Order, each
        // with a non-empty Id.
        var challenges = await teacher.GetChallengesAsync(code);
        Assert.Equal(new[] { "first", "second" }, challenges.Select(c => c.Title));
        Assert.All(challenges, c => Assert.False(string.IsNullOrEmpty(c.Id)));
        var first = challenges[0].Id;

        var student = NewDevice();
        // An unknown code fails, and so does a name that trims to one letter; a lower-case code is
        // accepted and the name is stored trimmed.
        Assert.Equal((false, "كود الفصل غير صحيح"), await student.JoinClassAsync("ZZZZZZ", "Sara"));
        Assert.Equal((false, "أدخل اسمك"), await student.JoinClassAsync(code, " S "));
        Assert.Equal((true, ""), await student.JoinClassAsync(code.ToLowerInvariant(), " Sara "));
        Assert.Equal(code, student.JoinedClassCode);
        Assert.Equal("Python 1", student.JoinedClassName);
        Assert.Equal("Sara", student.StudentName);
        // Kept for the removal and for reading the raw results path after it.
        var studentUid = student.DeviceUid!;

        // A second, weaker submission keeps the best score and counts both attempts.
        Assert.True(await student.SubmitResultAsync(code, first, "Sara", 10, true, "print(1)", "1", true));
        Assert.True(await student.SubmitResultAsync(code, first, "Sara", 4, false, "print(2)", "2", true));
        // After scores of 10 and then 4, Score keeps the best (10), Attempts is 2, SubmittedCode
        // is the latest code and Passed stays true.
        var mine = (await student.GetMyResultsAsync(code))[first];
        Assert.Equal(10, mine.Score);
        Assert.Equal(2, mine.Attempts);
        Assert.Equal("print(2)", mine.SubmittedCode);
        Assert.True(mine.Passed);

        var other = NewDevice();
        Assert.True((await other.JoinClassAsync(code, "Omar")).Ok);
        Assert.True(await other.SubmitResultAsync(code, first, "Omar", 6, false, "", "", false));

        // The report is ranked by total score: Sara with 10 is rank 1 and Omar with 6 is rank 2.
        var report = await teacher.GetClassReportAsync(code);
        Assert.Equal(new[] { ("Sara", 1, 10), ("Omar", 2, 6) }, report.Select(r => (r.Name, r.Rank, r.TotalScore)));

        // The teacher's override replaces score and pass state.
        Assert.True(await teacher.OverrideScoreAsync(code, first, other.DeviceUid!, 9, true));
        // Omar's Attempts is still 1 after the override to 9, so an override does not count as an
        // attempt.
        var submissions = await teacher.GetChallengeSubmissionsAsync(code, first);
        var omar = Assert.Single(submissions, s => s.Name == "Omar");
        Assert.Equal((9, true, 1), (omar.Score, omar.Passed, omar.Attempts));

        Assert.True(await teacher.RemoveStudentAsync(code, studentUid));
        report = await teacher.GetClassReportAsync(code);
        Assert.Equal("Omar", Assert.Single(report).Name);
        // Removing a student also deletes their results node, which then reads back as JSON null.
        Assert.Equal(JsonValueKind.Null, (await TestHost.GetAsync($"classrooms/{code}/results/{studentUid}")).ValueKind);

        var all = await teacher.GetAllClassesAsync();
        var summary = Assert.Single(all, c => c.Code == code);
        // One member (Omar) is left, and both challenges still count.
        Assert.Equal((1, 2), (summary.MemberCount, summary.ChallengeCount));
        Assert.True(await teacher.DeleteClassAsync(code));
        Assert.DoesNotContain(await teacher.GetAllClassesAsync(), c => c.Code == code);
    }

    [Fact]
    public async Task AdminCheckFollowsTheAdminsNode()
    {
        var device = NewDevice();
        // With no admins entry the check fails, and its error text contains the device uid.
        Assert.False(await device.CheckAdminAsync());
        Assert.False(device.IsAdmin);
        Assert.Contains(device.DeviceUid!, device.LastAdminCheckError);

        // Writes straight to the backend, with no service call, to grant admin.
        await TestHost.PutAsync($"admins/{device.DeviceUid}", true);
        Assert.True(await device.CheckAdminAsync());
        Assert.True(device.IsAdmin);
        Assert.Null(device.LastAdminCheckError);
    }
}
