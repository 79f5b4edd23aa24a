/*
 * Wraps a Firebase Realtime Database REST tree for classroom exams, keeping per-device state
 * (teacher flag, joined class, student name, admin cache, created classes) in MAUI Preferences.
 * Teachers create classes under a random join code and post challenges. Students join a class and
 * submit results keyed by their auth uid. Teachers and admins read those results back as
 * submission lists, ranked reports or class summaries. Most writes first resolve the uid through
 * GetUidAsync, which asks the auth service for an id token, and every request goes through one
 * shared HttpClient built on a PyExamAuthHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

public class PyExamService : IPyExamService
{
    /// <summary>
    /// Read from Preferences on every access, so changing the stored URL redirects the next request
    /// without recreating the service.
    /// </summary>
    private static string BaseUrl => Preferences.Get("pyexam_db_url", "https://classroom-db.example");
    /// <summary>
    /// Omits I, L, O, 0 and 1, leaving 23 letters and 8 digits (31 symbols) for join codes.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    private readonly IPyExamAuthService _auth;
    private readonly HttpClient _http;

    // Firebase server-side timestamp placeholder (REST API convention).
    private static object ServerTimestamp =>
        new Dictionary<string, string> { [".sv"] = "timestamp" };

    public PyExamService(IPyExamAuthService auth)
    {
        _auth = auth;
        // The 10-second timeout surfaces as a TaskCanceledException rather than an
        // HttpRequestException, so callers that catch both kinds report it through their generic
        // branch.
        _http = new HttpClient(new PyExamAuthHandler(auth)) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public bool IsTeacher => Preferences.Get("pyexam_teacher", false);

    public string? JoinedClassCode
    {
        get
        {
            var code = Preferences.Get("pyexam_joined_code", "");
            return string.IsNullOrEmpty(code) ? null : code;
        }
    }

    public string JoinedClassName => Preferences.Get("pyexam_joined_name", "");

    public string StudentName
    {
        get => Preferences.Get("pyexam_student_name", "");
        set => Preferences.Set("pyexam_student_name", value);
    }

    /// <summary>
    /// Reads the auth service's uid directly without requesting a token, unlike GetUidAsync, so it
    /// may be null or stale before sign-in completes.
    /// </summary>
    public string? DeviceUid => _auth.Uid;

    /// <summary>
    /// Only a cached flag; it changes only when CheckAdminAsync gets a successful response.
    /// </summary>
    public bool IsAdmin => Preferences.Get("pyexam_admin_cached", false);

    public string? LastAdminCheckError { get; private set; }

    /// <summary>
    /// Each failure path (no uid, non-success status, exception) keeps the cached flag and returns
    /// it, with the reason left in LastAdminCheckError. A successful response overwrites the cache
    /// with true or false.
    /// </summary>
    public async Task<bool> CheckAdminAsync()
    {
        var uid = await GetUidAsync();
        if (uid is null)
        {
            LastAdminCheckError = "تعذّر تسجيل الدخول (uid فارغ) — تحقق من الإنترنت أو من Web API Key";
            return IsAdmin;
        }

        try
        {
            var url = $"{BaseUrl}/admins/{uid}.json";
            var resp = await _http.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                LastAdminCheckError = $"HTTP {(int)resp.StatusCode} على {url} — الرد: {body}";
                return IsAdmin;
            }

            // Firebase returns the JSON literal true only when the admins node for this uid holds
            // true; a missing node returns null, so the cache becomes false.
            var isAdmin = body.Trim() == "true";
            Preferences.Set("pyexam_admin_cached", isAdmin);
            LastAdminCheckError = isAdmin ? null : "uid المُستخدَم: " + uid + " — رد السيرفر: " + body;
            return isAdmin;
        }
        catch (Exception ex)
        {
            LastAdminCheckError = "استثناء أثناء فحص الأدمن: " + ex.Message;
            return IsAdmin;
        }
    }

    public async Task<(bool Ok, string Message)> ActivateTeacherAsync(string code)
    {
        // Codes are compared upper-case, so a code typed as "ab12cd" is looked up as "AB12CD".
        code = code.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(code))
            return (false, "أدخل كود التفعيل");

        try
        {
            var json = await _http.GetStringAsync($"{BaseUrl}/teacher_codes/{Uri.EscapeDataString(code)}.json");
            // Firebase REST answers a missing path with the literal text null rather than an error
            // status.
            if (json == "null")
                return (false, "الكود غير صحيح");

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetBoolean throws when active is not a JSON boolean, which lands in the generic
            // catch and yields the verification-error message.
            if (!root.TryGetProperty("active", out var active) || !active.GetBoolean())
                return (false, "هذا الكود غير مُفعَّل");

            // Expiry is optional; a value that fails to parse is ignored, and a non-string value
            // throws from GetString into the generic catch.
            if (root.TryGetProperty("expiry", out var expiry)
                && DateTime.TryParse(expiry.GetString(), out var expiryDate)
                && expiryDate < DateTime.UtcNow)
                return (false, "انتهت صلاحية هذا الكود");

            // Only the local flag is set; nothing is written back to the code's record.
            Preferences.Set("pyexam_teacher", true);
            return (true, "");
        }
        catch (HttpRequestException)
        {
            return (false, "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة");
        }
        catch
        {
            return (false, "حدث خطأ أثناء التحقق");
        }
    }

    /// <summary>
    /// Returns the new join code, or null when the trimmed name is shorter than 2 characters, no
    /// uid is available, all 5 attempts hit a taken code or a failed PUT, or any request throws.
    /// </summary>
    public async Task<string?> CreateClassAsync(string name)
    {
        name = name.Trim();
        if (name.Length < 2)
            return null;

        var uid = await GetUidAsync();
        if (uid is null)
            return null;

        // A taken code or a rejected PUT moves to the next attempt, but an exception ends the
        // method at once with null.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var code = GenerateJoinCode();
            var url = $"{BaseUrl}/classrooms/{code}/info.json";

            try
            {
                var existing = await _http.GetStringAsync(url);
                if (existing != "null")
                    continue; // الكود مستخدم — جرّب غيره

                // The anonymous object serializes as name, teacherUid and createdAt, with
                // createdAt sent as the server-timestamp placeholder.
                var info = JsonSerializer.Serialize(new { name, teacherUid = uid, createdAt = ServerTimestamp });
                var put = await _http.PutAsync(url, new StringContent(info, Encoding.UTF8, "application/json"));
                if (!put.IsSuccessStatusCode)
                    continue;

                // سجّل الفصل محلياً كصفّ تدرّسه
                AddMyClassLocal(code, name);

                return code;
            }
            catch
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Validates input, confirms the class exists, writes the member record, then stores the joined
    /// class locally. Preferences change only after the PUT succeeds.
    /// </summary>
    public async Task<(bool Ok, string Message)> JoinClassAsync(string code, string studentName)
    {
        code = code.Trim().ToUpperInvariant();
        studentName = studentName.Trim();
        if (code.Length == 0)
            return (false, "أدخل كود الفصل");
        if (studentName.Length < 2)
            return (false, "أدخل اسمك");

        var uid = await GetUidAsync();
        if (uid is null)
            return (false, "تعذّر تسجيل الدخول. تحقق من الإنترنت");

        try
        {
            var infoJson = await _http.GetStringAsync($"{BaseUrl}/classrooms/{code}/info.json");
            if (infoJson == "null")
                return (false, "كود الفصل غير صحيح");

            using var doc = JsonDocument.Parse(infoJson);
            // Falls back to the code itself when the class info has no name or a null name.
            var className = doc.RootElement.TryGetProperty("name", out var cn) ? (cn.GetString() ?? code) : code;

            var member = JsonSerializer.Serialize(new { name = studentName, joinedAt = ServerTimestamp });
            // PUT replaces any earlier member record for this uid, so rejoining updates the stored
            // name instead of adding a second entry.
            var put = await _http.PutAsync(
                $"{BaseUrl}/classrooms/{code}/members/{uid}.json",
                new StringContent(member, Encoding.UTF8, "application/json"));

            if (!put.IsSuccessStatusCode)
                return (false, "تعذّر الانضمام للفصل");

            Preferences.Set("pyexam_joined_code", code);
            Preferences.Set("pyexam_joined_name", className);
            StudentName = studentName;

            return (true, "");
        }
        catch (HttpRequestException)
        {
            return (false, "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة");
        }
        catch
        {
            return (false, "حدث خطأ أثناء الانضمام");
        }
    }

    /// <summary>
    /// Missing preference yields "[]" and thus an empty list; malformed JSON or a null result also
    /// yields an empty list instead of throwing.
    /// </summary>
    public List<PyExamMyClass> GetMyClasses()
    {
        var json = Preferences.Get("pyexam_my_classes", "[]");
        try
        {
            return JsonSerializer.Deserialize<List<PyExamMyClass>>(json) ?? new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Appends without checking for an existing entry with the same code.
    /// </summary>
    private void AddMyClassLocal(string code, string name)
    {
        var list = GetMyClasses();
        list.Add(new PyExamMyClass { Code = code, Name = name });
        Preferences.Set("pyexam_my_classes", JsonSerializer.Serialize(list));
    }

    public async Task<bool> AddChallengeAsync(string classCode, PyExamChallenge challenge)
    {
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                title = challenge.Title,
                description = challenge.Description,
                starterCode = challenge.StarterCode,
                expectedOutput = challenge.ExpectedOutput,
                maxScore = challenge.MaxScore,
                order = challenge.Order,
                createdAt = ServerTimestamp
            });
            // POST to a list makes Firebase generate a push key, which GetChallengesAsync later
            // copies into each challenge's Id.
            var res = await _http.PostAsync(
                $"{BaseUrl}/classrooms/{classCode}/challenges.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any network or parse failure is rethrown as InvalidOperationException with the inner
    /// exception attached, so callers handle one exception type.
    /// </summary>
    public async Task<List<PyExamChallenge>> GetChallengesAsync(string classCode)
    {
        var list = new List<PyExamChallenge>();
        try
        {
            var json = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/challenges.json");
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var c = JsonSerializer.Deserialize<PyExamChallenge>(prop.Value.GetRawText());
                    if (c is not null)
                    {
                        // The Id comes from the node key rather than the stored body, since
                        // AddChallengeAsync never writes an id field.
                        c.Id = prop.Name;
                        list.Add(c);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("تعذّر تحميل التحديات: " + ex.Message, ex);
        }

        // Sorted ascending by Order; LINQ's OrderBy is stable, so challenges with equal Order keep
        // the key order of the server response.
        return list.OrderBy(c => c.Order).ToList();
    }

    /// <summary>
    /// Returns results keyed by challenge id for the current uid; a missing uid returns an empty
    /// dictionary rather than throwing.
    /// </summary>
    public async Task<Dictionary<string, PyExamResult>> GetMyResultsAsync(string classCode)
    {
        var dict = new Dictionary<string, PyExamResult>();
        var uid = await GetUidAsync();
        if (uid is null)
            return dict;

        try
        {
            var json = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/results/{uid}.json");
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var r = JsonSerializer.Deserialize<PyExamResult>(prop.Value.GetRawText());
                    if (r is not null)
                        dict[prop.Name] = r;
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("تعذّر تحميل نتائجك: " + ex.Message, ex);
        }

        return dict;
    }

    /// <summary>
    /// Reads any stored result, merges it with the new attempt, then PUTs the whole record back.
    /// For example, stored score 70, attempts 2, passed true plus a new score 40 that failed gives
    /// score 70, attempts 3, passed true, while submittedCode, lastOutput and lastSuccess take the
    /// new values.
    /// </summary>
    public async Task<bool> SubmitResultAsync(
        string classCode,
        string challengeId,
        string name,
        int score,
        bool passed,
        string code,
        string lastOutput,
        bool lastSuccess)
    {
        var uid = await GetUidAsync();
        if (uid is null)
            return false;

        try
        {
            var url = $"{BaseUrl}/classrooms/{classCode}/results/{uid}/{challengeId}.json";

            // Defaults for a first submission: attempts 1 and the given score as best.
            var attempts = 1;
            var bestScore = score;

            var existingJson = await _http.GetStringAsync(url);
            if (existingJson != "null")
            {
                using var doc = JsonDocument.Parse(existingJson);
                if (doc.RootElement.TryGetProperty("attempts", out var a))
                    attempts = a.GetInt32() + 1;

                if (doc.RootElement.TryGetProperty("score", out var s))
                    bestScore = Math.Max(s.GetInt32(), score);

                // Like the best score, a pass is kept when a later attempt fails.
                if (doc.RootElement.TryGetProperty("passed", out var p) && p.ValueKind == JsonValueKind.True)
                    passed = true;
            }

            var body = JsonSerializer.Serialize(new
            {
                name,
                score = bestScore,
                passed,
                attempts,
                submittedCode = code,
                lastOutput,
                lastSuccess,
                updatedAt = ServerTimestamp
            });

            var res = await _http.PutAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Loads member names first, then scans every student's results for the one challenge. A
    /// student with no entry for that challenge is skipped.
    /// </summary>
    public async Task<List<PyExamChallengeSubmission>> GetChallengeSubmissionsAsync(string classCode, string challengeId)
    {
        var list = new List<PyExamChallengeSubmission>();
        try
        {
            var memberNames = new Dictionary<string, string>();
            var membersJson = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/members.json");
            if (membersJson != "null")
            {
                using var doc = JsonDocument.Parse(membersJson);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var nm = prop.Value.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                    memberNames[prop.Name] = nm;
                }
            }

            var resultsJson = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/results.json");
            if (resultsJson != "null")
            {
                using var doc = JsonDocument.Parse(resultsJson);
                foreach (var uidProp in doc.RootElement.EnumerateObject())
                {
                    if (!uidProp.Value.TryGetProperty(challengeId, out var chProp))
                        continue;

                    var r = JsonSerializer.Deserialize<PyExamResult>(chProp.GetRawText());
                    if (r is null)
                        continue;

                    list.Add(new PyExamChallengeSubmission
                    {
                        Uid = uidProp.Name,
                        Name = memberNames.TryGetValue(uidProp.Name, out var nm) && !string.IsNullOrEmpty(nm) ? nm : r.Name,
                        Score = r.Score,
                        Passed = r.Passed,
                        Attempts = r.Attempts,
                        SubmittedCode = r.SubmittedCode,
                        LastOutput = r.LastOutput,
                        LastSuccess = r.LastSuccess
                    });
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("تعذّر تحميل إجابات الطلاب: " + ex.Message, ex);
        }

        // Highest score first; equal scores keep the order of the results response.
        return list.OrderByDescending(s => s.Score).ToList();
    }

    /// <summary>
    /// PATCH changes only score, passed and updatedAt, leaving attempts, submitted code and outputs
    /// as the student last sent them.
    /// </summary>
    public async Task<bool> OverrideScoreAsync(string classCode, string challengeId, string uid, int score, bool passed)
    {
        try
        {
            var url = $"{BaseUrl}/classrooms/{classCode}/results/{uid}/{challengeId}.json";
            var body = JsonSerializer.Serialize(new { score, passed, updatedAt = ServerTimestamp });
            var res = await _http.PatchAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the whole classrooms tree to count members and challenges per class. Any failure
    /// is swallowed, and whatever summaries were built before it are still sorted and returned.
    /// </summary>
    public async Task<List<PyExamAdminClassSummary>> GetAllClassesAsync()
    {
        var list = new List<PyExamAdminClassSummary>();
        try
        {
            var json = await _http.GetStringAsync($"{BaseUrl}/classrooms.json");
            if (json != "null")
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var code = prop.Name;
                    // Name starts as the code so a class without info or without a name still
                    // shows something.
                    var summary = new PyExamAdminClassSummary { Code = code, Name = code };
                    if (prop.Value.TryGetProperty("info", out var info))
                    {
                        if (info.TryGetProperty("name", out var n))
                            summary.Name = n.GetString() ?? code;
                        if (info.TryGetProperty("teacherUid", out var t))
                            summary.TeacherUid = t.GetString() ?? "";
                    }

                    if (prop.Value.TryGetProperty("members", out var m))
                        summary.MemberCount = m.EnumerateObject().Count();
                    if (prop.Value.TryGetProperty("challenges", out var c))
                        summary.ChallengeCount = c.EnumerateObject().Count();

                    list.Add(summary);
                }
            }
        }
        catch
        {
        }

        return list.OrderBy(c => c.Name).ToList();
    }

    public async Task<bool> DeleteClassAsync(string classCode)
    {
        try
        {
            // Deleting the class node removes its info, members, challenges and results together;
            // the local list from GetMyClasses is not touched.
            var resp = await _http.DeleteAsync($"{BaseUrl}/classrooms/{classCode}.json");
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one report per uid from members and results, sums scores and passes, then assigns
    /// ranks in sorted order.
    /// </summary>
    public async Task<List<PyExamStudentReport>> GetClassReportAsync(string classCode)
    {
        var byUid = new Dictionary<string, PyExamStudentReport>();
        try
        {
            var membersJson = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/members.json");
            if (membersJson != "null")
            {
                using var doc = JsonDocument.Parse(membersJson);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    var name = prop.Value.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "") : "";
                    byUid[prop.Name] = new PyExamStudentReport { Uid = prop.Name, Name = name };
                }
            }

            var resultsJson = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/results.json");
            if (resultsJson != "null")
            {
                using var doc = JsonDocument.Parse(resultsJson);
                foreach (var uidProp in doc.RootElement.EnumerateObject())
                {
                    // A uid that has results but is no longer a member still gets a report, named
                    // from its results below.
                    if (!byUid.TryGetValue(uidProp.Name, out var report))
                    {
                        report = new PyExamStudentReport { Uid = uidProp.Name };
                        byUid[uidProp.Name] = report;
                    }

                    foreach (var chProp in uidProp.Value.EnumerateObject())
                    {
                        var r = JsonSerializer.Deserialize<PyExamResult>(chProp.Value.GetRawText());
                        if (r is null)
                            continue;

                        report.PerChallenge[chProp.Name] = r;
                        report.TotalScore += r.Score;
                        if (r.Passed)
                            report.SolvedCount++;

                        // The first result with a name fills in a missing name; later results do
                        // not change it.
                        if (string.IsNullOrEmpty(report.Name))
                            report.Name = r.Name;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("تعذّر تحميل تقرير الفصل: " + ex.Message, ex);
        }

        // Sort keys are total score (descending), solved count (descending), then name. For
        // example, students at 90/3, 90/2 and 80/4 rank 1, 2 and 3.
        var list = byUid.Values
            .OrderByDescending(s => s.TotalScore)
            .ThenByDescending(s => s.SolvedCount)
            .ThenBy(s => s.Name)
            .ToList();
        // Ranks are positions in the sorted list, so tied students still get distinct consecutive
        // ranks.
        for (var i = 0; i < list.Count; i++)
            list[i].Rank = i + 1;

        return list;
    }

    public async Task<bool> RemoveStudentAsync(string classCode, string uid)
    {
        try
        {
            // A non-success status does not throw, so the results delete runs even when the member
            // delete failed; true needs both to succeed.
            var r1 = await _http.DeleteAsync($"{BaseUrl}/classrooms/{classCode}/members/{uid}.json");
            var r2 = await _http.DeleteAsync($"{BaseUrl}/classrooms/{classCode}/results/{uid}.json");
            return r1.IsSuccessStatusCode && r2.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Treats the uid as usable only after a token is obtained, so a failed sign-in or offline
    /// start yields null instead of a stale uid.
    /// </summary>
    private async Task<string?> GetUidAsync()
    {
        var token = await _auth.GetIdTokenAsync();
        return token is null ? null : _auth.Uid;
    }

    private static string GenerateJoinCode()
    {
        // Draws six characters uniformly from the 31-symbol alphabet with a cryptographic RNG,
        // giving 31^6 = 887,503,681 possible codes.
        return new string(Enumerable.Range(0, 6)
            .Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)])
            .ToArray());
    }
}
