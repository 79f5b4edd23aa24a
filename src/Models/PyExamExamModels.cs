/*
 * Plain data classes for exam drafts, result tables, answer review and yearly season standings,
 * with a few computed display strings. Both RankBadge properties turn ranks 1 to 3 into medals and
 * any other rank into "#n". Status, mark and has-content flags are derived from the stored values
 * each time they are read. None of these classes raise change notifications, so a UI reads these
 * values afresh each time it binds.
 */
namespace PyStudio.Models;

/// <summary>
/// يُستخدم في النشر (معاينة المسابقة).
/// </summary>
public class PyExamQuestionDraft
{
    /// <summary>
    /// Type defaults to "mcq".
    /// </summary>
    public string Type { get; set; } = "mcq";
    public string Unit { get; set; } = "";
    public string Q { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>
    /// Starts with four empty strings, so a new draft already has four choice slots to fill.
    /// </summary>
    public List<string> Choices { get; set; } = new() { "", "", "", "" };
    public int Correct { get; set; }
    public string Answer { get; set; } = "";
    public string Exp { get; set; } = "";
}

// ══════════════════════════════════════════════════════════════════
// شاشة نتائج المسابقات (طالب / إدارة / جميع النتائج)
// ══════════════════════════════════════════════════════════════════

/// <summary>صف في جدول نتائج مسابقة (#Rank، الدرجة، الاسم، الفصل).</summary>
public class PyExamExamResultRow
{
    public int Rank { get; set; }
    public int Score { get; set; }
    public int Total { get; set; }
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string ClassCode { get; set; } = "";

    /// <summary>
    /// A rank of 4 gives "#4", and the default rank of 0 gives "#0".
    /// </summary>
    public string RankBadge => Rank switch
    {
        1 => "🥇",
        2 => "🥈",
        3 => "🥉",
        _ => $"#{Rank}",
    };
}

/// <summary>مسابقة في الأسيق الدائم لطالب.</summary>
public class PyExamMyExamEntry
{
    public string ExamId { get; set; } = "";
    public string Title { get; set; } = "";
    public bool ReviewOpen { get; set; }
    public bool Submitted { get; set; }

    /// <summary>
    /// ReviewOpen is checked only once Submitted is true. An unsubmitted entry always reads "not
    /// yet submitted" whatever ReviewOpen holds.
    /// </summary>
    public string StatusText => Submitted
        ? (ReviewOpen ? "المراجعة متاحة" : "بانتظار فتح المراجعة")
        : "لم تُسلّم بعد";
}

/// <summary>صف في قسم مراجعة الإجابات.</summary>
public class PyExamReviewRow
{
    public int Number { get; set; }
    public string Question { get; set; } = "";
    public string Code { get; set; } = "";
    public string MyAnswer { get; set; } = "";
    public string CorrectAnswer { get; set; } = "";
    public bool IsCorrect { get; set; }
    public string Exp { get; set; } = "";

    public string Mark => IsCorrect ? "✅" : "❌";
    /// <summary>
    /// Null, empty and whitespace-only text all count as absent, which lets a view hide the code or
    /// explanation section.
    /// </summary>
    public bool HasCode => !string.IsNullOrWhiteSpace(Code);
    public bool HasExp => !string.IsNullOrWhiteSpace(Exp);
}

// ══════════════════════════════════════════════════════════════════
// الأسيق السنوي للمسابقات (Season)
// ══════════════════════════════════════════════════════════════════

/// <summary>ملخّص أسيق سنوي (للقائمة العامة).</summary>
public class PyExamSeasonSummary
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>مسابقة مُضافة إلى أسيق (رقم الجولة داخل الأسيق).</summary>
public class PyExamSeasonRound
{
    public int RoundNumber { get; set; }
    public string ExamId { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>صف في ترتيب الأسيق (مجموع النقاط).</summary>
public class PyExamSeasonStanding
{
    public int Rank { get; set; }
    public int TotalPoints { get; set; }
    public int RoundsPlayed { get; set; }
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>
    /// Uses the same mapping as PyExamExamResultRow.RankBadge but is a separate copy, so changing
    /// one does not change the other.
    /// </summary>
    public string RankBadge => Rank switch
    {
        1 => "🥇",
        2 => "🥈",
        3 => "🥉",
        _ => $"#{Rank}",
    };
}
