/*
 * Manages exams, student access codes, seasons, a question bank and revisions stored in a Firebase
 * Realtime Database, using only REST calls on one shared HttpClient. Each exam lives under
 * pyexam_exams/{examId} with a public node, a separate answerKey list, per-student codes and
 * results. Grading pairs each stored answer with the key entry at the same list position. Seasons
 * group exams into rounds, and FinalizeRoundAsync turns an exam's graded ranks into per-student
 * season points. Most methods catch failures and return null, false or an empty list, while the
 * exam list, graded results and season rounds rethrow failures wrapped in
 * InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

/// <summary>
/// Admin-side service for the school exam module.
/// Reads/writes the Firebase Realtime Database over REST — no SDK dependency.
/// Every call is authenticated through <see cref="PyExamAuthHandler"/>.
/// </summary>
public class PyExamExamService : IPyExamExamService
{
    /// <summary>
    /// Read from preferences on every access, so a changed database URL applies to the next request
    /// without recreating the service. Every REST path below appends a node path and .json to it.
    /// </summary>
    private static string BaseUrl => Preferences.Get("pyexam_db_url", "https://exam-rtdb.example");

    // Student codes: 6 chars from an alphabet that avoids 0/O and 1/I.
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Used only to confirm a signed-in user with a token and to read its uid for createdBy fields,
    /// result lookups and the student index.
    /// </summary>
    private readonly IPyExamAuthService _auth;
    /// <summary>
    /// One client for the service's lifetime whose requests pass through the auth handler. The
    /// 15-second timeout surfaces as an exception that each method's catch block handles like any
    /// other failure.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Firebase server-side timestamp placeholder.</summary>
    private static object ServerTimestamp =>
        new Dictionary<string, string> { [".sv"] = "timestamp" };

    public PyExamExamService(IPyExamAuthService auth)
    {
        _auth = auth;
        _http = new HttpClient(new PyExamAuthHandler(auth))
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// Base address of the student links built in GenerateStudentLinksAsync. It is kept in
    /// preferences and read each time a link is built, so a change applies to the next generation.
    /// </summary>
    public string BaseWebUrl
    {
        get => Preferences.Get("pyexam_web_base_url", "https://your-domain.example/pyexam");
        set => Preferences.Set("pyexam_web_base_url", value);
    }

    // ── Exams ─────────────────────────────────────────────────────

    /// <summary>
    /// Creates a multi-student exam: writes the public view (questions WITHOUT
    /// answers) and the answer key, then returns the auto-generated examId.
    /// </summary>
    /// <param name="title">Exam title.</param>
    /// <param name="scope">"class:{classCode}" or "all".</param>
    /// <param name="passMark">Minimum score students need to pass.</param>
    /// <param name="durationMinutes">Stored with the public view.</param>
    /// <param name="questions">The exam questions (answers included — split here).</param>
    public async Task<string?> CreateExamAsync(string title, string scope, int passMark, int durationMinutes, List<PyExamQuestionDraft> questions)
    {
        // Without a signed-in user or with an empty question list, nothing is written and null is
        // returned.
        var uid = await GetUidAsync();
        if (uid is null || questions.Count == 0)
            return null;

        // The first 12 hexadecimal characters of a dash-free GUID. A PUT onto an id that already
        // existed would replace that exam's public view and key.
        var examId = Guid.NewGuid().ToString("N")[..12];

        // Public view — NO Correct/Answer fields.
        var publicQuestions = questions.Select(q => new PyExamQuestionPublic
        {
            Type = q.Type,
            Unit = q.Unit,
            Q = q.Q,
            Code = q.Code,
            Choices = q.Type == "mcq" ? q.Choices : [],
        }).ToList();

        // Answer key — kept in its own node.
        var answerKey = questions.Select(q => new PyExamAnswerKeyEntry
        {
            Correct = q.Type == "mcq" ? q.Correct : null,
            Answer = q.Type == "code" ? q.Answer : null,
            Exp = q.Exp,
        }).ToList();

        // The public questions and the answer key come from the same list in the same order, and
        // grading and review pair them by index, so answerKey entry i belongs to public question
        // i. Only mcq keeps Choices and Correct, and only code keeps Answer; any other type gets
        // neither in the key.
        try
        {
            // A new exam starts with entry and review closed, so students cannot enter until
            // SetActiveAsync opens it. createdAt carries Firebase's server-timestamp marker, which
            // the server replaces with its own time in milliseconds.
            var publicBody = new
            {
                title,
                scope,
                passMark,
                durationMinutes,
                active = false,
                reviewOpen = false,
                createdAt = ServerTimestamp,
                createdBy = uid,
                questions = publicQuestions,
            };

            // The public view is written before the answer key. If the server refuses the key,
            // the public node is removed again and null is returned, so no exam without a key is
            // left listed.
            var publicResponse = await _http.PutAsync(
                $"{BaseUrl}/pyexam_exams/{examId}/public.json",
                new StringContent(JsonSerializer.Serialize(publicBody), Encoding.UTF8, "application/json"));
            // A refused public write leaves nothing behind, so null can be returned without
            // cleanup.
            if (!publicResponse.IsSuccessStatusCode)
                return null;

            var keyResponse = await _http.PutAsync(
                $"{BaseUrl}/pyexam_exams/{examId}/answerKey.json",
                new StringContent(JsonSerializer.Serialize(answerKey), Encoding.UTF8, "application/json"));
            if (!keyResponse.IsSuccessStatusCode)
            {
                // Deletes the whole exam node, which at this point holds only the public view just
                // written.
                await _http.DeleteAsync($"{BaseUrl}/pyexam_exams/{examId}.json");
                return null;
            }

            return examId;
        }
        catch
        {
            // Network errors and timeouts in either write also yield null, so callers see a single
            // failure value.
            return null;
        }
    }

    /// <summary>Sets (or clears, when both are null) the student access window — optional for the teacher.</summary>
    public async Task<bool> SetWindowAsync(string examId, DateTime? startAtUtc, DateTime? endAtUtc, int durationMinutes)
    {
        // PATCH merges only these three children into public and leaves title, questions and the
        // flags as they are. A null startAt or endAt is sent as JSON null, which Firebase treats
        // as deleting that child, and that is how the window is cleared.
        try
        {
            // new DateTimeOffset(DateTime) uses a zero offset only for DateTimeKind.Utc and
            // applies the local offset for Local or Unspecified values. An Unspecified time is
            // therefore shifted by the device's UTC offset before it becomes milliseconds.
            var body = JsonSerializer.Serialize(new
            {
                durationMinutes,
                startAt = startAtUtc.HasValue ? new DateTimeOffset(startAtUtc.Value).ToUnixTimeMilliseconds() : (long?)null,
                endAt = endAtUtc.HasValue ? new DateTimeOffset(endAtUtc.Value).ToUnixTimeMilliseconds() : (long?)null,
            });
            var response = await _http.PatchAsync(
                $"{BaseUrl}/pyexam_exams/{examId}/public.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Opens (true) or closes (false) student entry via the code.</summary>
    public Task<bool> SetActiveAsync(string examId, bool active) =>
        PatchPublicFieldAsync(examId, "active", active);

    /// <summary>Opens (true) or closes (false) the post-exam review for students.</summary>
    public Task<bool> SetReviewOpenAsync(string examId, bool open) =>
        PatchPublicFieldAsync(examId, "reviewOpen", open);

    /// <summary>
    /// Shared by the entry and review toggles: it writes one boolean child of the exam's public
    /// node, for example {"active":true}, and reports HTTP success. Exceptions give false.
    /// </summary>
    private async Task<bool> PatchPublicFieldAsync(string examId, string field, bool value)
    {
        try
        {
            var body = JsonSerializer.Serialize(new Dictionary<string, bool> { [field] = value });
            var response = await _http.PatchAsync(
                $"{BaseUrl}/pyexam_exams/{examId}/public.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Lists all exams.</summary>
    public async Task<List<PyExamExamSummary>> GetExamsAsync()
    {
        // Reads the whole pyexam_exams tree in one request, including answer keys, codes and
        // results, but uses only each exam's public node.
        var list = new List<PyExamExamSummary>();
        try
        {
            // Any failure, including an error status that makes GetStringAsync throw, is rethrown
            // as InvalidOperationException wrapping the original. Unlike most methods here, the
            // caller must catch it.
            var response = await _http.GetStringAsync($"{BaseUrl}/pyexam_exams.json");
            // An absent node comes back as the literal text null, which has no object to
            // enumerate.
            if (response == "null")
                return list;

            using var doc = JsonDocument.Parse(response);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Exam nodes with no public child, such as one holding only results, are left out
                // of the list.
                if (!prop.Value.TryGetProperty("public", out var pub))
                    continue;

                var summary = new PyExamExamSummary { Id = prop.Name };
                if (pub.TryGetProperty("title", out var title)) summary.Title = title.GetString() ?? "";
                if (pub.TryGetProperty("scope", out var scope)) summary.Scope = scope.GetString() ?? "";
                // GetBoolean throws on a non-boolean value, and the outer catch then reports the
                // list as unreadable instead of returning the summaries built so far.
                if (pub.TryGetProperty("active", out var active)) summary.Active = active.GetBoolean();
                if (pub.TryGetProperty("reviewOpen", out var ro)) summary.ReviewOpen = ro.GetBoolean();
                // startAt and endAt are taken only when they are numbers. After SetWindowAsync
                // clears the window they are absent, and the summary keeps its defaults.
                if (pub.TryGetProperty("startAt", out var sa) && sa.ValueKind == JsonValueKind.Number) summary.StartAt = sa.GetInt64();
                if (pub.TryGetProperty("endAt", out var ea) && ea.ValueKind == JsonValueKind.Number) summary.EndAt = ea.GetInt64();
                // GetArrayLength throws if questions is not an array, which then ends the whole
                // listing through the outer catch.
                if (pub.TryGetProperty("questions", out var questions)) summary.QuestionCount = questions.GetArrayLength();
                list.Add(summary);
            }
        }
        catch (Exception ex) { throw new InvalidOperationException("تعذّر تحميل الامتحانات: " + ex.Message, ex); }
        return list;
    }

    /// <summary>Permanently removes an exam — its questions, answer key, codes and results.</summary>
    public async Task<bool> DeleteExamAsync(string examId)
    {
        try
        {
            // One DELETE on the exam node removes public, answerKey, codes and results together. A
            // refused delete returns false before the index is touched.
            var response = await _http.DeleteAsync($"{BaseUrl}/pyexam_exams/{examId}.json");
            if (!response.IsSuccessStatusCode) return false;
        }
        catch
        {
            return false;
        }

        // Best-effort cleanup of the student->exam index entries.
        try
        {
            // The student index is keyed by student, not by exam. The whole pyexam_student_exams
            // tree is therefore read, and each student node holding this examId gets its own
            // DELETE.
            var index = await _http.GetStringAsync($"{BaseUrl}/pyexam_student_exams.json");
            if (index != "null")
            {
                using var doc = JsonDocument.Parse(index);
                foreach (var student in doc.RootElement.EnumerateObject())
                {
                    if (student.Value.TryGetProperty(examId, out _))
                    {
                        await _http.DeleteAsync($"{BaseUrl}/pyexam_student_exams/{student.Name}/{examId}.json");
                    }
                }
            }
        }
        catch { }

        // Success is reported once the exam node is gone, whether or not the index cleanup
        // finished.
        return true;
    }

    /// <summary>Permanently removes a season and its standings.</summary>
    public async Task<bool> DeleteSeasonAsync(string seasonId)
    {
        try
        {
            // Removing the season node takes meta, rounds and standings with it. The exams named
            // by its rounds are left in place.
            var response = await _http.DeleteAsync($"{BaseUrl}/pyexam_seasons/{seasonId}.json");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Generates a unique 6-char student code for every matching student and
    /// registers the per-student exam-entry index (pyexam_student_exams/{uid}).
    /// </summary>
    public async Task<List<PyExamStudentLink>> GenerateStudentLinksAsync(string examId, string scope)
    {
        // Works in two passes: first resolve the students in scope, then create one code per
        // student. Only students whose code was written get a link.
        var links = new List<PyExamStudentLink>();
        // Each tuple holds the member key used as uid, the display name, and the class code the
        // student was found under.
        var students = new List<(string uid, string name, string classCode)>();

        try
        {
            // Resolve the target students from the shared classrooms tree.
            if (scope == "all")
            {
                // For scope all, every class is read. A uid that is a member of two classes is
                // added twice and gets two codes.
                var classes = await _http.GetStringAsync($"{BaseUrl}/classrooms.json");
                if (classes != "null")
                {
                    using var doc = JsonDocument.Parse(classes);
                    foreach (var cls in doc.RootElement.EnumerateObject())
                    {
                        // Classes without a members child are skipped, and a member without a name
                        // gets an empty name.
                        if (!cls.Value.TryGetProperty("members", out var members))
                            continue;
                        foreach (var member in members.EnumerateObject())
                        {
                            var memberObj = member.Value;
                            var mName = memberObj.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                            students.Add((member.Name, mName, cls.Name));
                        }
                    }
                }
            }
            else if (scope.StartsWith("class:"))
            {
                // Example: scope class:7B gives classCode 7B and reads classrooms/7B/members.
                var classCode = scope["class:".Length..];
                var membersJson = await _http.GetStringAsync($"{BaseUrl}/classrooms/{classCode}/members.json");
                if (membersJson != "null")
                {
                    using var doc = JsonDocument.Parse(membersJson);
                    foreach (var member in doc.RootElement.EnumerateObject())
                    {
                        var memberObj = member.Value;
                        var mName = memberObj.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        students.Add((member.Name, mName, classCode));
                    }
                }
            }
        }
        catch
        {
            // A failed members read returns no links and writes no codes or index entries.
            return links;
        }

        // A scope that is neither all nor class:… leaves this list empty, so no codes are made and
        // the index step only reads the exam title.
        foreach (var student in students)
        {
            // Generate a unique code — retry on the (rare) collision.
            var code = "";
            // Allows up to five tries per student. Each candidate is six draws from the
            // 31-character alphabet using the cryptographic generator, about 887 million
            // combinations per exam.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var candidate = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
                var codeUrl = $"{BaseUrl}/pyexam_exams/{examId}/codes/{candidate}.json";
                try
                {
                    // A code node that already exists reads as anything but null, so that
                    // candidate is dropped and another is drawn.
                    var existing = await _http.GetStringAsync(codeUrl);
                    if (existing != "null")
                        continue; // collision — pick another

                    // The code node records the student it belongs to, with submitted starting at
                    // false.
                    var mapping = JsonSerializer.Serialize(new
                    {
                        uid = student.uid,
                        name = student.name,
                        classCode = student.classCode,
                        submitted = false,
                    });
                    var response = await _http.PutAsync(codeUrl,
                        new StringContent(mapping, Encoding.UTF8, "application/json"));
                    // A refused PUT moves on to the next attempt with a new candidate. A thrown
                    // exception stops the attempts for this student.
                    if (response.IsSuccessStatusCode)
                    {
                        code = candidate;
                        break; // success
                    }
                }
                catch
                {
                    break;
                }
            }

            // After the attempts run out, the student gets neither a code nor a link, and the loop
            // moves on.
            if (code == "") continue;

            // Only the name is URL-escaped; for example, a b becomes a%20b. The exam id and code
            // contain only hex and alphabet characters.
            var url = $"{BaseWebUrl}?exam={examId}&code={code}&uid={student.uid}&name={Uri.EscapeDataString(student.name)}";
            links.Add(new PyExamStudentLink
            {
                Name = student.name,
                ClassCode = student.classCode,
                Code = code,
                Url = url,
            });
        }

        // Index writes are best-effort.
        await WriteStudentExamIndexAsync(examId, students.Select(r => r.uid));

        // Links come back in student order. The index write above runs before this return, and its
        // failures are not reported.
        return links;
    }

    /// <summary>
    /// Records the per-student exam-entry locator (pyexam_student_exams/{uid}/{examId}).
    /// Keyed by Firebase uid. Best-effort: failures are swallowed.
    /// </summary>
    private async Task WriteStudentExamIndexAsync(string examId, IEnumerable<string> uids)
    {
        try
        {
            // The title is read once and reused for every student. When the exam has no title, the
            // exam id is written instead.
            var title = examId;
            // The title node returns a JSON string literal, so it is deserialized to strip the
            // quotes and escapes.
            var pubResponse = await _http.GetStringAsync($"{BaseUrl}/pyexam_exams/{examId}/public/title.json");
            if (pubResponse != "null")
                title = JsonSerializer.Deserialize<string>(pubResponse) ?? examId;

            foreach (var uid in uids)
            {
                // PATCH writes only this exam key under the student's node —
                // other students'/other exams' entries stay untouched.
                var body = JsonSerializer.Serialize(new Dictionary<string, string> { [examId] = title });
                // A refused PATCH is ignored. An exception for one student ends the loop, and the
                // remaining uids get no entry.
                await _http.PatchAsync(
                    $"{BaseUrl}/pyexam_student_exams/{uid}.json",
                    new StringContent(body, Encoding.UTF8, "application/json"));
            }
        }
        catch
        {
            // Best-effort — never breaks code generation.
        }
    }

    /// <summary>Exams listed for the current user in the student-exam index.</summary>
    public async Task<List<PyExamMyExamEntry>> GetMyExamsAsync()
    {
        // Builds the signed-in user's exam list from their own index node, then makes two more
        // reads per exam for the review flag and the submission state.
        var entries = new List<PyExamMyExamEntry>();
        var uid = await GetUidAsync();
        if (uid is null)
            return entries;

        try
        {
            var response = await _http.GetStringAsync($"{BaseUrl}/pyexam_student_exams/{uid}.json");
            if (response == "null")
                return entries;

            using var doc = JsonDocument.Parse(response);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The index value is the title written by WriteStudentExamIndexAsync. A null value
                // falls back to the exam id, while a non-string value makes GetString throw and
                // ends the list at that point.
                var entry = new PyExamMyExamEntry
                {
                    ExamId = prop.Name,
                    Title = prop.Value.GetString() ?? prop.Name,
                };

                try
                {
                    var reviewResponse = await _http.GetStringAsync(
                        $"{BaseUrl}/pyexam_exams/{entry.ExamId}/public/reviewOpen.json");
                    // reviewOpen is compared as raw JSON text, so only the literal true opens
                    // review. A missing flag reads as null and counts as closed.
                    entry.ReviewOpen = reviewResponse.Trim() == "true";

                    var resultResponse = await _http.GetStringAsync(
                        $"{BaseUrl}/pyexam_exams/{entry.ExamId}/results/{uid}.json");
                    // Any stored result under this uid counts as submitted, whatever it contains.
                    entry.Submitted = resultResponse != "null";
                }
                catch { }

                // If either extra read fails, the entry is still listed, with flags already set or
                // left at their defaults.
                entries.Add(entry);
            }
        }
        catch { }

        return entries;
    }

    /// <summary>
    /// Reads all submitted results for an exam and computes each student's score
    /// against the answer key. Ranks by score descending; ranks are assigned by position.
    /// </summary>
    public async Task<List<PyExamExamResultRow>> GetExamResultsGradedAsync(string examId)
    {
        var rows = new List<PyExamExamResultRow>();

        try
        {
            // The key and all results are read before grading begins. A missing key or no
            // submissions gives an empty list, while any other failure is rethrown wrapped.
            var answerKeyResponse = await _http.GetStringAsync(
                $"{BaseUrl}/pyexam_exams/{examId}/answerKey.json");
            var resultsResponse = await _http.GetStringAsync(
                $"{BaseUrl}/pyexam_exams/{examId}/results.json");

            if (answerKeyResponse == "null" || resultsResponse == "null")
                return rows;

            var key = JsonSerializer.Deserialize<List<PyExamAnswerKeyEntry>>(answerKeyResponse)
                ?? new List<PyExamAnswerKeyEntry>();
            // Total is the key length, not the number answered. With a 10-entry key and 7 answers,
            // only the first 7 are compared and the row shows a score out of 10.
            var total = key.Count;

            using var doc = JsonDocument.Parse(resultsResponse);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var uid = prop.Name;
                var record = prop.Value;

                var name = record.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                var classCode = record.TryGetProperty("classCode", out var classEl) ? classEl.GetString() ?? "" : "";
                // Each answer element becomes text through ToString, so a number 2 and a string
                // "2" both give 2 for the MCQ comparison. A non-array answers value throws and
                // aborts grading.
                var answers = record.TryGetProperty("answers", out var answersEl)
                    ? answersEl.EnumerateArray().Select(e => e.ToString()).ToList()
                    : new List<string>();

                var score = 0;
                for (var i = 0; i < key.Count && i < answers.Count; i++)
                {
                    var entry = key[i];
                    // A non-null Correct in the key marks an MCQ. Example: Correct 2 with answer
                    // "2" scores, while answer "c" does not parse and scores nothing.
                    if (entry.Correct is { } correct)
                    {
                        // MCQ — Answer is stored as a string index.
                        if (int.TryParse(answers[i], out var chosen) && chosen == correct)
                            score++;
                    }
                    else if (!string.IsNullOrEmpty(entry.Answer))
                    {
                        // Code answers match only when identical after trimming outer whitespace,
                        // so case and inner spacing must agree. Key entries with neither Correct
                        // nor Answer never add to the score.
                        if (answers[i].Trim() == entry.Answer.Trim())
                            score++;
                    }
                }

                rows.Add(new PyExamExamResultRow
                {
                    Uid = uid,
                    Name = name,
                    ClassCode = classCode,
                    Score = score,
                    Total = total,
                });
            }
        }
        catch (Exception ex) { throw new InvalidOperationException("تعذّر قراءة نتائج الامتحان: " + ex.Message, ex); }

        // OrderByDescending is stable, so equal scores keep the order they were read in and still
        // get different consecutive ranks. For example, scores 9, 9 and 7 give ranks 1, 2 and 3.
        rows = rows.OrderByDescending(r => r.Score).ToList();
        for (var i = 0; i < rows.Count; i++)
            rows[i].Rank = i + 1;

        return rows;
    }

    // ── Seasons & standings ───────────────────────────────────────
    // Season metadata lives under pyexam_seasons/{id}/meta.

    /// <summary>Creates a new season and returns its generated seasonId.</summary>
    public async Task<string?> CreateSeasonAsync(string title)
    {
        // Ten hex characters from a new GUID. Only meta is written here; rounds and standings
        // appear later under the same id.
        var id = Guid.NewGuid().ToString("N")[..10];
        try
        {
            var metaBody = JsonSerializer.Serialize(new { title, createdAt = ServerTimestamp });
            var response = await _http.PutAsync(
                $"{BaseUrl}/pyexam_seasons/{id}/meta.json",
                new StringContent(metaBody, Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode ? id : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Lists all seasons (id + title).</summary>
    public async Task<List<PyExamSeasonSummary>> GetSeasonsAsync()
    {
        var seasons = new List<PyExamSeasonSummary>();
        try
        {
            var response = await _http.GetStringAsync($"{BaseUrl}/pyexam_seasons.json");
            if (response == "null")
                return seasons;

            using var doc = JsonDocument.Parse(response);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // A season without meta/title shows its id as its title. Any failure returns the
                // seasons read so far instead of throwing.
                var title = prop.Name;
                if (prop.Value.TryGetProperty("meta", out var meta) && meta.TryGetProperty("title", out var t))
                    title = t.GetString() ?? prop.Name;

                seasons.Add(new PyExamSeasonSummary { Id = prop.Name, Title = title });
            }
        }
        catch { }

        return seasons;
    }

    /// <summary>Adds an exam as the next round of a season (r1, r2, …).</summary>
    public async Task<bool> AddRoundAsync(string seasonId, string examId, string title)
    {
        try
        {
            var existing = await GetSeasonRoundsAsync(seasonId);
            // The next round is one past the highest existing number, not the count, so gaps stay
            // open: rounds r1 and r3 lead to r4. If the read fails, GetSeasonRoundsAsync throws and
            // no round is written.
            var nextRound = existing.Count == 0 ? 1 : existing.Max(r => r.RoundNumber) + 1;

            // Stores only the exam id and title under the key rN, for example r4, which
            // GetSeasonRoundsAsync turns back into round number 4.
            var body = JsonSerializer.Serialize(new { examId, title });
            var response = await _http.PutAsync(
                $"{BaseUrl}/pyexam_seasons/{seasonId}/rounds/r{nextRound}.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads a season's rounds, sorted by round number.</summary>
    public async Task<List<PyExamSeasonRound>> GetSeasonRoundsAsync(string seasonId)
    {
        var rounds = new List<PyExamSeasonRound>();

        try
        {
            var response = await _http.GetStringAsync(
                $"{BaseUrl}/pyexam_seasons/{seasonId}/rounds.json");
            if (response == "null")
                return rounds;

            using var doc = JsonDocument.Parse(response);
            // Both JSON shapes are read: in array form the position gives the round number, and in
            // object form the digits of the key do.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                // Array form: index 0 = round 1.
                var index = 0;
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    // index is incremented before the object check, so a null slot still uses up a
                    // number: [null, {...}] yields round 2 only.
                    index++;
                    if (item.ValueKind != JsonValueKind.Object)
                        continue;
                    rounds.Add(ReadRound(item, index));
                }
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Object form: r1, r2, … keys.
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind != JsonValueKind.Object)
                        continue;
                    // All digits in the key are joined: r3 gives 3 and r12 gives 12. A key without
                    // digits gets round 0 and sorts first.
                    var number = int.TryParse(new string(prop.Name.Where(char.IsDigit).ToArray()), out var n) ? n : 0;
                    rounds.Add(ReadRound(prop.Value, number));
                }
            }
        }
        catch (Exception ex) { throw new InvalidOperationException("تعذّر قراءة جولات الموسم: " + ex.Message, ex); }

        // Sorting by the parsed number puts r2 before r10, which a string sort of the keys would
        // not.
        return rounds.OrderBy(r => r.RoundNumber).ToList();
    }

    /// <summary>
    /// Missing or null examId and title become empty strings, so a round never carries null text.
    /// </summary>
    private static PyExamSeasonRound ReadRound(JsonElement el, int number) => new()
    {
        RoundNumber = number,
        ExamId = el.TryGetProperty("examId", out var e) ? e.GetString() ?? "" : "",
        Title = el.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
    };

    /// <summary>
    /// Seasonal points awarded for a round rank: 1st=40, 2nd=35, ... 10th=5, below that 3.
    /// </summary>
    private static int SeasonPointsForRank(int rank) => rank switch
    {
        1 => 40,
        2 => 35,
        3 => 30,
        4 => 25,
        5 => 20,
        6 => 15,
        7 => 10,
        8 => 7,
        9 => 6,
        10 => 5,
        _ => 3,
    };

    /// <summary>
    /// Finalizes a round: awards season points by rank from the exam's graded
    /// results and merges them into each student's season standing.
    /// </summary>
    public async Task<bool> FinalizeRoundAsync(string seasonId, string examId)
    {
        try
        {
            // Grading runs fresh from the exam's results and answer key. If it throws, false is
            // returned before any standing is written; with no results, true is returned and
            // nothing is written.
            var resultsList = await GetExamResultsGradedAsync(examId);

            foreach (var r in resultsList)
            {
                // Example: rank 3 earns 30 points, and rank 11 or lower earns 3.
                var points = SeasonPointsForRank(r.Rank);

                // Standings are flat per-student objects keyed by the firebase uid
                // (/pyexam_seasons/{seasonId}/standings/{uid}/{totalPoints, roundsPlayed})
                var standingUrl = $"{BaseUrl}/pyexam_seasons/{seasonId}/standings/{r.Uid}.json";

                // Merge round points and recalculate totalPoints and roundsPlayed.
                var perRound = new Dictionary<string, int>();
                // The current standing is read so that earlier rounds' points can be added back
                // in. perRound is keyed by exam id, not by round number.
                var currentResponse = await _http.GetStringAsync(standingUrl);
                if (currentResponse != "null")
                {
                    using var currentDoc = JsonDocument.Parse(currentResponse);
                    if (currentDoc.RootElement.TryGetProperty("perRound", out var prevRounds))
                    {
                        foreach (var rnd in prevRounds.EnumerateObject())
                        {
                            // perRound values that are not integers are dropped from the merge,
                            // and so from the total.
                            if (rnd.Value.TryGetInt32(out var rp))
                                perRound[rnd.Name] = rp;
                        }
                    }
                }

                // Add or update this round points
                perRound[examId] = points;

                // Example: perRound {examA: 40} plus this exam at rank 3 gives {examA: 40, examB:
                // 30}, a total of 70 and roundsPlayed 2. Finalizing examB again only replaces its
                // 30, so the total stays 70.
                var totalPoints = 0;
                foreach (var pp in perRound.Values)
                    totalPoints += pp;
                var roundsPlayed = perRound.Count;

                // PATCH is a partial merge on this exact node, so it never
                // wipes sibling fields.
                var patchBody = JsonSerializer.Serialize(new
                {
                    name = r.Name,
                    totalPoints,
                    roundsPlayed,
                });
                // A rejected write for one student stops the loop and the method returns false;
                // finalizing again recomputes every standing.
                var patchResponse = await _http.PatchAsync(standingUrl,
                    new StringContent(patchBody, Encoding.UTF8, "application/json"));
                if (!patchResponse.IsSuccessStatusCode)
                    return false;

                // Per-round key: plain value write keyed by the round's examId.
                var perRoundUrl = standingUrl[..^".json".Length] + $"/perRound/{examId}.json";
                // The URL drops the trailing .json of standingUrl and appends
                // perRound/{examId}.json. The body is the bare number, for example 30.
                var perRoundResponse = await _http.PutAsync(perRoundUrl,
                    new StringContent(points.ToString(), Encoding.UTF8, "application/json"));
                if (!perRoundResponse.IsSuccessStatusCode)
                    return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads a season's standings, sorted by total points descending.</summary>
    public async Task<List<PyExamSeasonStanding>> GetSeasonStandingsAsync(string seasonId)
    {
        var standings = new List<PyExamSeasonStanding>();

        try
        {
            // Standings are returned as stored, with no totals recomputed from perRound here.
            var response = await _http.GetStringAsync(
                $"{BaseUrl}/pyexam_seasons/{seasonId}/standings.json");
            if (response == "null")
                return standings;

            using var doc = JsonDocument.Parse(response);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var value = prop.Value;
                var name = value.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                // GetInt32 throws on a non-integer value. The catch below then keeps the standings
                // read before that entry, which are still sorted and ranked.
                var points = value.TryGetProperty("totalPoints", out var pointsEl) ? pointsEl.GetInt32() : 0;
                var rounds = value.TryGetProperty("roundsPlayed", out var roundsEl) ? roundsEl.GetInt32() : 0;

                standings.Add(new PyExamSeasonStanding
                {
                    Uid = prop.Name,
                    Name = name,
                    TotalPoints = points,
                    RoundsPlayed = rounds,
                });
            }
        }
        catch { }

        // Equal totals keep their read order and get consecutive ranks, as with exam results.
        standings = standings.OrderByDescending(s => s.TotalPoints).ToList();
        for (var i = 0; i < standings.Count; i++)
            standings[i].Rank = i + 1;

        return standings;
    }

    // ── Question bank ─────────────────────────────────────────────

    public async Task<bool> AddBankQuestionAsync(PyExamBankQuestion q)
    {
        // A signed-in user is required because createdBy is filled from its uid.
        var uid = await GetUidAsync();
        if (uid is null) return false;
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                type = q.Type,
                unit = q.Unit,
                q = q.Q,
                code = q.Code,
                choices = q.Choices,
                correct = q.Correct,
                answer = q.Answer,
                exp = q.Exp,
                createdAt = ServerTimestamp,
                createdBy = uid,
            });
            // A POST to the qbank root makes Firebase create a child under a new push key, so
            // repeated adds never overwrite each other. That key becomes the question's Id when
            // read back.
            var response = await _http.PostAsync($"{BaseUrl}/pyexam_qbank.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<List<PyExamBankQuestion>> GetBankQuestionsAsync()
    {
        var list = new List<PyExamBankQuestion>();
        try
        {
            var response = await _http.GetStringAsync($"{BaseUrl}/pyexam_qbank.json");
            if (response == "null") return list;
            using var doc = JsonDocument.Parse(response);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Each child is deserialized separately from its raw JSON and given its database
                // key as Id. An unreadable child or a failed read ends the list with what was read
                // so far.
                var q = JsonSerializer.Deserialize<PyExamBankQuestion>(prop.Value.GetRawText());
                if (q is null) continue;
                q.Id = prop.Name;
                list.Add(q);
            }
        }
        catch { }
        return list;
    }

    public async Task<bool> DeleteBankQuestionAsync(string questionId)
    {
        // Removes only this question node. Exams and revisions already built from it hold their
        // own copies of the question data.
        try { return (await _http.DeleteAsync($"{BaseUrl}/pyexam_qbank/{questionId}.json")).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>
    /// One-tap bootstrap: reads the bundled pyexam_qbank_seed.json and writes
    /// its questions into /pyexam_qbank with stable seed_* keys via a single PATCH —
    /// overwrites existing seed keys, never touches manual entries.
    /// </summary>
    public async Task<(int Added, string Reason)> ImportSeedQuestionsAsync()
    {
        // The uid is checked before the bundled file is read, since every seed entry carries
        // createdBy.
        var uid = await GetUidAsync();
        if (uid is null) return (0, "تعذّر تسجيل الدخول");

        List<SeedQuestion>? seed;
        try
        {
            // The seed file is read from the app package. A missing file or malformed JSON returns
            // zero, with the exception message in the reason.
            using var stream = await FileSystem.OpenAppPackageFileAsync("pyexam_qbank_seed.json");
            using var reader = new StreamReader(stream);
            seed = JsonSerializer.Deserialize<List<SeedQuestion>>(await reader.ReadToEndAsync());
        }
        catch (Exception ex)
        {
            return (0, "تعذّر قراءة ملف الأسئلة: " + ex.Message);
        }

        if (seed is null || seed.Count == 0) return (0, "ملف الأسئلة فارغ");

        // Stable per-source keys (seed_trainings_00, seed_python_12, ...) so
        // re-running the import replaces rather than duplicates.
        var entries = new Dictionary<string, object>();
        var indexBySource = new Dictionary<string, int>();
        foreach (var sq in seed)
        {
            // Numbering counts per source in file order: the first python question gets key
            // seed_python_01, the tenth seed_python_10, and the hundredth seed_python_100, since
            // D2 only pads to two digits. Reordering the file changes which question each key
            // holds.
            indexBySource.TryGetValue(sq.source, out var n);
            indexBySource[sq.source] = ++n;
            entries[$"seed_{sq.source}_{n:D2}"] = new
            {
                type = sq.type,
                unit = sq.unit,
                q = sq.q,
                code = sq.code,
                choices = sq.choices,
                correct = sq.correct,
                answer = sq.answer,
                exp = sq.exp,
                createdAt = ServerTimestamp,
                createdBy = uid,
            };
        }

        try
        {
            // All entries are sent in one PATCH body, so the import is a single request.
            var body = JsonSerializer.Serialize(entries);
            // PATCH, not PUT — merges the seed keys into the qbank root without
            // disturbing manually-added questions (PUT would replace the entire node).
            var response = await _http.PatchAsync($"{BaseUrl}/pyexam_qbank.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
                return (0, $"رفض السيرفر الاستيراد (HTTP {(int)response.StatusCode}) — تحقق من قواعد الأمان وصلاحية الأدمن");
            // Added is the number of seed entries sent, not the number of new keys created. A
            // re-import reports the same count even though it only replaces existing seed keys.
            return (seed.Count, $"✓ تم استيراد {seed.Count} سؤال");
        }
        catch (Exception ex)
        {
            return (0, "فشل الاستيراد: " + ex.Message);
        }
    }

    /// <summary>
    /// The lowercase property names match the seed file's keys under System.Text.Json's default
    /// case-sensitive matching. Missing keys keep these defaults, such as type mcq and correct 0.
    /// </summary>
    private sealed class SeedQuestion
    {
        public string source { get; set; } = "";
        public string type { get; set; } = "mcq";
        public string unit { get; set; } = "";
        public string q { get; set; } = "";
        public string code { get; set; } = "";
        public List<string> choices { get; set; } = [];
        public int correct { get; set; }
        public string answer { get; set; } = "";
        public string exp { get; set; } = "";
    }

    /// <summary>Exam assembly from selected bank questions — reuses CreateExamAsync.</summary>
    public Task<string?> CreateExamFromBankAsync(string title, string scope, int passMark, int durationMinutes, List<PyExamBankQuestion> questions) =>
        CreateExamAsync(title, scope, passMark, durationMinutes,
            questions.Select(q => new PyExamQuestionDraft
            {
                Type = q.Type,
                Unit = q.Unit,
                Q = q.Q,
                Code = q.Code,
                Choices = q.Choices,
                Correct = q.Correct,
                Answer = q.Answer,
                Exp = q.Exp,
            }).ToList());

    // ── Revisions / homework ──────────────────────────────────────

    public async Task<string?> CreateRevisionAsync(string title, List<PyExamBankQuestion> questions)
    {
        // Unlike an exam, a revision is one node that keeps choices, correct, answer and
        // explanation with each question, and it starts active. It gets its own 12-character
        // GUID-based id.
        var uid = await GetUidAsync();
        if (uid is null || questions.Count == 0) return null;
        var revId = Guid.NewGuid().ToString("N")[..12];
        try
        {
            var body = JsonSerializer.Serialize(new
            {
                title,
                active = true,
                createdAt = ServerTimestamp,
                createdBy = uid,
                questions = questions.Select(q => new
                {
                    type = q.Type,
                    unit = q.Unit,
                    q = q.Q,
                    code = q.Code,
                    choices = q.Choices,
                    correct = q.Correct,
                    answer = q.Answer,
                    exp = q.Exp,
                }),
            });
            // PUT writes the whole revision at once. A refused write or an exception returns null.
            var response = await _http.PutAsync($"{BaseUrl}/pyexam_revisions/{revId}.json",
                new StringContent(body, Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode ? revId : null;
        }
        catch { return null; }
    }

    public async Task<List<PyExamRevisionSummary>> GetRevisionsAsync()
    {
        var list = new List<PyExamRevisionSummary>();
        try
        {
            var response = await _http.GetStringAsync($"{BaseUrl}/pyexam_revisions.json");
            if (response == "null") return list;
            using var doc = JsonDocument.Parse(response);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var rev = new PyExamRevisionSummary { Id = prop.Name, Title = prop.Name };
                if (prop.Value.TryGetProperty("title", out var t)) rev.Title = t.GetString() ?? prop.Name;
                // GetBoolean throws on a non-boolean active value. The swallowed exception leaves
                // the list with the revisions read before it.
                if (prop.Value.TryGetProperty("active", out var a)) rev.Active = a.GetBoolean();
                if (prop.Value.TryGetProperty("questions", out var qs)) rev.QuestionCount = qs.GetArrayLength();
                list.Add(rev);
            }
        }
        catch { }
        return list;
    }

    public async Task<List<PyExamBankQuestion>> GetRevisionQuestionsAsync(string revisionId)
    {
        var list = new List<PyExamBankQuestion>();
        try
        {
            var response = await _http.GetStringAsync($"{BaseUrl}/pyexam_revisions/{revisionId}/questions.json");
            if (response == "null") return list;
            // The questions node is a JSON array and deserializes in one step. Any failure leaves
            // the list empty.
            list = JsonSerializer.Deserialize<List<PyExamBankQuestion>>(response) ?? [];
        }
        catch { }
        return list;
    }

    public async Task<bool> DeleteRevisionAsync(string revisionId)
    {
        // Removes the revision node together with every question copy stored in it.
        try { return (await _http.DeleteAsync($"{BaseUrl}/pyexam_revisions/{revisionId}.json")).IsSuccessStatusCode; }
        catch { return false; }
    }

    // ── Student review (own results) ──────────────────────────────

    /// <summary>
    /// Builds the current user's own review for a multi-student exam: their saved
    /// answers cross-checked against the answer key.
    /// </summary>
    public async Task<(List<PyExamReviewRow> Rows, int Score, int Total)> GetMyExamReviewAsync(string examId)
    {
        var rows = new List<PyExamReviewRow>();
        var uid = await GetUidAsync();
        // With no signed-in user, the review comes back empty with zero score and total, as it
        // does for every read failure below.
        if (uid is null) return (rows, 0, 0);

        List<string> answers = [];
        List<PyExamQuestionPublic> questions = [];
        List<PyExamAnswerKeyEntry> key = [];

        try
        {
            // Three reads: the user's own result, the public questions and the answer key. A
            // missing result leaves answers empty, so each question shows as unanswered.
            var resultResponse = await _http.GetStringAsync($"{BaseUrl}/pyexam_exams/{examId}/results/{uid}.json");
            if (resultResponse != "null")
            {
                using var doc = JsonDocument.Parse(resultResponse);
                if (doc.RootElement.TryGetProperty("answers", out var ans))
                    answers = ans.EnumerateArray().Select(e => e.ToString()).ToList();
            }

            var publicResponse = await _http.GetStringAsync($"{BaseUrl}/pyexam_exams/{examId}/public/questions.json");
            if (publicResponse != "null")
                questions = JsonSerializer.Deserialize<List<PyExamQuestionPublic>>(publicResponse) ?? [];

            var keyResponse = await _http.GetStringAsync($"{BaseUrl}/pyexam_exams/{examId}/answerKey.json");
            if (keyResponse != "null")
                key = JsonSerializer.Deserialize<List<PyExamAnswerKeyEntry>>(keyResponse) ?? [];
        }
        catch { return (rows, 0, 0); }

        // Without a key nothing can be checked, so no rows are built even when questions exist.
        if (key.Count == 0) return (rows, 0, 0);

        var score = 0;
        // Questions and key entries are paired by index up to the shorter list. The returned total
        // is the row count, not the key length that GetExamResultsGradedAsync uses.
        for (var i = 0; i < questions.Count && i < key.Count; i++)
        {
            var q = questions[i];
            var entry = key[i];
            var myAnswer = i < answers.Count ? answers[i] : "";
            string myText, correctText;
            bool isCorrect;

            if (entry.Correct is { } correct)
            {
                // Example: answer "1" with choices [a, b, c] and Correct 2 gives myText b,
                // correctText c and no point. An index outside the choices shows the unanswered
                // marker.
                isCorrect = int.TryParse(myAnswer, out var chosen) && chosen == correct;
                myText = int.TryParse(myAnswer, out var idx) && idx >= 0 && idx < q.Choices.Count
                    ? q.Choices[idx] : "— لم تُجب —";
                correctText = correct < q.Choices.Count ? q.Choices[correct] : "";
            }
            else
            {
                // Code questions compare trimmed text, the same rule as teacher-side grading. The
                // raw answer is shown, or the unanswered marker when the answer is blank.
                correctText = entry.Answer ?? "";
                isCorrect = myAnswer.Trim() == correctText.Trim();
                myText = string.IsNullOrWhiteSpace(myAnswer) ? "— لم تُجب —" : myAnswer;
            }

            if (isCorrect) score++;

            rows.Add(new PyExamReviewRow
            {
                Number = i + 1,
                Question = q.Q,
                Code = q.Code,
                MyAnswer = myText,
                CorrectAnswer = correctText,
                IsCorrect = isCorrect,
                Exp = entry.Exp,
            });
        }

        return (rows, score, rows.Count);
    }

    /// <summary>
    /// Requests an ID token first and returns the uid only when a token came back. A null result is
    /// how the callers here detect a missing sign-in.
    /// </summary>
    private async Task<string?> GetUidAsync()
    {
        var token = await _auth.GetIdTokenAsync();
        return token is null ? null : _auth.Uid;
    }
}
