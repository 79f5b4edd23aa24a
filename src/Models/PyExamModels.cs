/*
 * Data shapes for the exam feature, read from the realtime database and from the store.
 * JsonPropertyName maps the short stored keys, such as "q" and "exp", onto readable properties.
 * The bank question also carries UI state (Selected), which is an observable property kept out of
 * JSON, so selecting a question never travels to the server. The student-facing question has no
 * correct index or answer. That part lives in a separate answer-key entry, so a student's copy of
 * a question can be shaped without it.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PyStudio.Models;

/// <summary>امتحان في قائمة الامتحانات (من العقدة public).</summary>
public class PyExamExamSummary
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>"all" or "class:{classCode}".</summary>
    public string Scope { get; set; } = "";
    public bool Active { get; set; }
    public bool ReviewOpen { get; set; }
    /// <summary>Window bounds in Unix milliseconds; null when no fixed window is set.</summary>
    public long? StartAt { get; set; }
    public long? EndAt { get; set; }
    public int QuestionCount { get; set; }
}

/// <summary>رابط دخول طالب إلى امتحان.</summary>
public class PyExamStudentLink
{
    public string Name { get; set; } = "";
    public string ClassCode { get; set; } = "";
    public string Code { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>سؤال في بنك الأسئلة أو في مراجعة.</summary>
public partial class PyExamBankQuestion : ObservableObject
{
    /// <summary>
    /// Id is the database key, not a field inside the stored object, so JSON skips it and it has to
    /// be set after reading.
    /// </summary>
    [JsonIgnore] public string Id { get; set; } = "";

    /// <summary>
    /// A type of "mcq" pairs with Choices and Correct; anything else is treated as a code question
    /// with Answer.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "mcq";
    [JsonPropertyName("unit")] public string Unit { get; set; } = "";
    [JsonPropertyName("q")] public string Q { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("choices")] public List<string> Choices { get; set; } = [];
    [JsonPropertyName("correct")] public int Correct { get; set; }
    [JsonPropertyName("answer")] public string Answer { get; set; } = "";
    [JsonPropertyName("exp")] public string Exp { get; set; } = "";

    /// <summary>
    /// The toolkit generates a public Selected property from this field, and the property: target
    /// puts JsonIgnore on that generated property so it is never serialized.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _selected;

    /// <summary>
    /// Every type other than exactly "mcq", including an empty or mistyped one, gets the code
    /// badge.
    /// </summary>
    [JsonIgnore] public string TypeBadge => Type == "mcq" ? "اختيار" : "كود";
}

/// <summary>مراجعة في القائمة.</summary>
public class PyExamRevisionSummary
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Active { get; set; }
    public int QuestionCount { get; set; }
}

/// <summary>فصل في لوحة الأدمن.</summary>
public class PyExamAdminClassSummary
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string TeacherUid { get; set; } = "";
    public int MemberCount { get; set; }
    public int ChallengeCount { get; set; }
}

/// <summary>نتيجة طالب في تحدٍّ (classrooms/{code}/results/{uid}/{challengeId}).</summary>
public class PyExamResult
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("score")] public int Score { get; set; }
    [JsonPropertyName("passed")] public bool Passed { get; set; }
    [JsonPropertyName("attempts")] public int Attempts { get; set; }
    [JsonPropertyName("submittedCode")] public string SubmittedCode { get; set; } = "";
    [JsonPropertyName("lastOutput")] public string LastOutput { get; set; } = "";
    [JsonPropertyName("lastSuccess")] public bool LastSuccess { get; set; }
}

/// <summary>سؤال امتحان كما يراه الطالب: بلا إجابة.</summary>
public class PyExamQuestionPublic
{
    /// <summary>
    /// Same JSON names as the bank question, so a stored question can be read into this shape with
    /// the correct index and the answer simply left out.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "mcq";
    [JsonPropertyName("unit")] public string Unit { get; set; } = "";
    [JsonPropertyName("q")] public string Q { get; set; } = "";
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("choices")] public List<string> Choices { get; set; } = [];
}

/// <summary>مفتاح إجابة سؤال: Correct لسؤال الاختيار، Answer لسؤال الكود.</summary>
public class PyExamAnswerKeyEntry
{
    /// <summary>
    /// Both are nullable, so a key missing from the JSON stays null, and that shows which of the
    /// two answer forms the entry holds.
    /// </summary>
    [JsonPropertyName("correct")] public int? Correct { get; set; }
    [JsonPropertyName("answer")] public string? Answer { get; set; }
    [JsonPropertyName("exp")] public string Exp { get; set; } = "";
}

/// <summary>خطة اشتراك يعرضها المتجر.</summary>
public class PyExamPlan
{
    public string ProductId { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Price is display text, not a number to compute with.
    /// </summary>
    public string Price { get; set; } = "";
}
