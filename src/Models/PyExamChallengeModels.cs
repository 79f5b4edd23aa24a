/*
 * Builds a fixed set of beginner Python exercises and defines the records used around them. GetAll
 * turns an in-code table of tuples into PyExamChallenge objects that share the same starter text
 * and a maximum score of 10, with each Order set to its position in the table. PyExamChallenge
 * pairs JSON-named fields for serialization with per-student state that JSON ignores, and
 * ScoreBadge reads that state to build a display string. PyExamPresetItem and
 * PyExamChallengeSubmission add change notifications for the values a UI edits, while
 * PyExamStudentReport and PyExamMyClass are plain holders of totals and identifiers.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PyStudio.Models;

/// <summary>مكتبة التحديات الجاهزة لمسابقة السنة التمهيدية.</summary>
public static class PyExamChallengeLibrary
{
    /// <summary>
    /// GetAll gives every challenge this same starter text. It is a Python comment line that ends
    /// in a newline, so the student's code begins on a fresh line.
    /// </summary>
    private const string Starter = "# اكتب الكود هنا\n";

    /// <summary>
    /// Builds a new list on each call, so callers can change the returned challenges without
    /// affecting later calls.
    /// </summary>
    public static List<PyExamChallenge> GetAll()
    {
        // Each tuple is (title, description, expected output). Multi-line answers join their lines
        // with \n and have no trailing newline, so counting to 5 with while expects
        // "1\n2\n3\n4\n5". Division results keep Python's float form, so 10 / 2 expects "5.0" and
        // not "5".
        var items = new (string Title, string Description, string Expected)[]
        {
            ("مرحباً بالعالم", "اطبع العبارة التالية بالضبط: Hello, World!", "Hello, World!"),
            ("اطبع كلمة", "استخدم print لطباعة الكلمة: Python", "Python"),
            ("طباعة سطرين", "اطبع كلمة \"واحد\" في السطر الأول، وكلمة \"اثنان\" في السطر الثاني (باستخدام أمرين print).", "واحد\nاثنان"),
            ("اطبع رقم", "اطبع الرقم 2026 فقط.", "2026"),
            ("جمع رقمين", "اطبع ناتج الجمع باستخدام: print(3 + 4)", "7"),
            ("ضرب رقمين", "اطبع ناتج الضرب باستخدام: print(4 * 6)", "24"),
            ("القسمة العادية", "اطبع ناتج print(10 / 2). لاحظ أن بايثون يطبع نتيجة القسمة كعدد عشري.", "5.0"),
            ("تكرار نص", "اطبع ناتج print(\"ab\" * 3)", "ababab"),
            ("متغير بسيط", "أنشئ متغيراً x = 5 ثم اطبعه باستخدام print(x)", "5"),
            ("جمع متغيرين", "أنشئ a = 2 و b = 3 ثم اطبع a + b", "5"),
            ("دمج نصوص", "أنشئ name = \"Ali\" ثم اطبع \"Hello \" + name", "Hello Ali"),
            ("إعادة تعيين متغير", "أنشئ x = 1، ثم نفّذ x = x + 10، ثم اطبع x", "11"),
            ("استخدام f-string", "أنشئ name = \"Sara\" ثم اطبع f\"Hi {name}\"", "Hi Sara"),
            ("تحويل نص إلى رقم", "أنشئ x = int(\"7\") ثم اطبع x + 1", "8"),
            ("تعيين متعدد", "استخدم a, b = 1, 2 في سطر واحد ثم اطبع a + b", "3"),
            ("نوع البيانات", "اطبع print(type(5))", "<class 'int'>"),
            ("القسمة الصحيحة", "اطبع print(7 // 2)", "3"),
            ("باقي القسمة", "اطبع print(7 % 2)", "1"),
            ("الأس (القوة)", "اطبع print(2 ** 5)", "32"),
            ("جمع أعداد عشرية", "اطبع print(3.5 + 1.5)", "5.0"),
            ("مقارنة أعداد", "اطبع print(5 > 3)", "True"),
            ("طول النص", "اطبع print(len(\"hello\"))", "5"),
            ("أول حرف في النص", "أنشئ s = \"python\" ثم اطبع s[0]", "p"),
            ("تقطيع النص (Slicing)", "أنشئ s = \"python\" ثم اطبع s[0:3]", "pyt"),
            ("أحرف كبيرة", "اطبع print(\"hello\".upper())", "HELLO"),
            ("شرط بسيط", "أنشئ x = 10. إذا كان x أكبر من 5 اطبع \"كبير\" وإلا اطبع \"صغير\"", "كبير"),
            ("شرط متعدد (elif)", "أنشئ score = 75. إذا كان score >= 90 اطبع \"ممتاز\"، وإلا إذا كان score >= 60 اطبع \"جيد\"، وإلا اطبع \"راسب\"", "جيد"),
            ("زوجي أم فردي", "أنشئ n = 4. إذا كان n % 2 == 0 اطبع \"زوجي\" وإلا اطبع \"فردي\"", "زوجي"),
            ("موجب أم سالب", "أنشئ n = -3. اطبع \"سالب\" إذا كان n أصغر من 0 وإلا اطبع \"غير سالب\"", "سالب"),
            ("أكبر رقم بين اثنين", "أنشئ a = 5 و b = 8. اطبع الرقم الأكبر بينهما فقط", "8"),
            ("مقارنة نصوص", "أنشئ word = \"cat\". إذا كانت word == \"cat\" اطبع \"صحيح\" وإلا اطبع \"خطأ\"", "صحيح"),
            ("شرط متداخل", "أنشئ n = 15. إذا كان n > 10 وداخل هذا الشرط تحقق إذا كان n < 20، فاطبع \"بين 10 و20\"", "بين 10 و20"),
            ("and المنطقي", "أنشئ x = 5. إذا كان x > 0 and x < 10 اطبع \"ضمن المدى\"", "ضمن المدى"),
            ("or المنطقي", "أنشئ x = 15. إذا كان x < 0 or x > 10 اطبع \"خارج المدى\"", "خارج المدى"),
            ("not المنطقي", "أنشئ is_raining = False. إذا كان not is_raining اطبع \"الجو صافٍ\"", "الجو صافٍ"),
            ("حلقة while للعد", "استخدم حلقة while لطباعة الأرقام من 1 إلى 5، كل رقم في سطر", "1\n2\n3\n4\n5"),
            ("مجموع بحلقة while", "استخدم حلقة while لحساب مجموع الأرقام من 1 إلى 5 ثم اطبع الناتج فقط", "15"),
            ("عد تنازلي", "استخدم حلقة while لطباعة الأرقام من 5 إلى 1 تنازلياً، كل رقم في سطر", "5\n4\n3\n2\n1"),
            ("التوقف بـ break", "استخدم while True مع break لطباعة الأرقام من 1 إلى 3 فقط، كل رقم في سطر", "1\n2\n3"),
            ("التخطي بـ continue", "استخدم حلقة while لطباعة الأرقام الفردية فقط من 1 إلى 5 (تخطَّ الزوجية بـ continue)، كل رقم في سطر", "1\n3\n5"),
            ("أول حلقة for", "استخدم for i in range(5): لطباعة الأرقام من 0 إلى 4، كل رقم في سطر", "0\n1\n2\n3\n4"),
            ("for مع range(1,6)", "استخدم for i in range(1, 6): لطباعة الأرقام من 1 إلى 5، كل رقم في سطر", "1\n2\n3\n4\n5"),
            ("مجموع بحلقة for", "استخدم حلقة for لحساب مجموع الأرقام من 1 إلى 10 ثم اطبع الناتج فقط", "55"),
            ("المرور على نص", "استخدم for حرف in \"abc\": لطباعة كل حرف من الكلمة \"abc\" في سطر منفصل", "a\nb\nc"),
            ("المرور على قائمة", "أنشئ fruits = [\"تفاح\", \"موز\", \"عنب\"] ثم استخدم for لطباعة كل عنصر في سطر منفصل", "تفاح\nموز\nعنب"),
            ("for مع خطوة (step)", "استخدم for i in range(0, 10, 2): لطباعة الأعداد الزوجية من 0 إلى 8، كل رقم في سطر", "0\n2\n4\n6\n8"),
            ("for تنازلي", "استخدم for i in range(5, 0, -1): لطباعة الأرقام من 5 إلى 1 تنازلياً، كل رقم في سطر", "5\n4\n3\n2\n1"),
            ("عد الأعداد الزوجية", "استخدم حلقة for لعد الأعداد الزوجية بين 1 و10 (شاملة)، ثم اطبع العدد النهائي فقط", "5"),
            ("جدول الضرب في 2", "استخدم for i in range(1, 6): لطباعة جدول ضرب العدد 2، كل سطر بصيغة \"{i} {i*2}\" (مثال أول سطر: 1 2)", "1 2\n2 4\n3 6\n4 8\n5 10"),
            ("for مع break", "استخدم for i in range(1, 100): مع break لطباعة الأرقام من 1 إلى 5 فقط ثم التوقف، كل رقم في سطر", "1\n2\n3\n4\n5"),
        };

        // Capacity is preset to the table length, so the loop below adds every item without
        // growing the list.
        var list = new List<PyExamChallenge>(items.Length);
        // The loop index becomes Order, so the first tuple gets Order 0 and the list keeps the
        // table's order.
        for (int i = 0; i < items.Length; i++)
        {
            // MaxScore is fixed at 10 for every item, whatever the exercise's difficulty.
            list.Add(new PyExamChallenge
            {
                Title = items[i].Title,
                Description = items[i].Description,
                StarterCode = Starter,
                ExpectedOutput = items[i].Expected,
                MaxScore = 10,
                Order = i,
            });
        }
        return list;
    }
}

/// <summary>تحدي برمجي في مسابقة السنة التمهيدية.</summary>
public class PyExamChallenge
{
    /// <summary>
    /// Excluded from JSON, so it is neither written nor read during serialization and stays an
    /// empty string until it is assigned.
    /// </summary>
    [JsonIgnore] public string Id { get; set; } = "";

    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("starterCode")]
    public string StarterCode { get; set; } = "";

    [JsonPropertyName("expectedOutput")]
    public string ExpectedOutput { get; set; } = "";

    [JsonPropertyName("maxScore")]
    public int MaxScore { get; set; } = 10;

    /// <summary>
    /// Typed as object, so with System.Text.Json it receives a JsonElement on deserialization. It
    /// stays null when the field is absent.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public object? CreatedAt { get; set; }

    // حالة الطالب (تُملأ من results محلياً)
    [JsonIgnore] public bool Attempted { get; set; }
    /// <summary>
    /// MyScore and MySolved affect ScoreBadge only when Attempted is true.
    /// </summary>
    [JsonIgnore] public int MyScore { get; set; }
    [JsonIgnore] public bool MySolved { get; set; }

    /// <summary>
    /// Chooses between three forms. If not attempted, it shows only MaxScore followed by "د". If
    /// attempted and solved, it shows a check mark with MyScore/MaxScore. If attempted but not
    /// solved, it shows a warning with the same fraction, so MyScore 6 gives "⚠️ 6/10". The value
    /// is computed on each read and raises no change notification.
    /// </summary>
    [JsonIgnore] public string ScoreBadge =>
        Attempted ? (MySolved ? $"✅ {MyScore}/{MaxScore}" : $"⚠️ {MyScore}/{MaxScore}") : $"{MaxScore} د";
}

/// <summary>عنصر في قائمة المسابقة: بطاقة + حالة مسبقة + حالة الإضافة للملف التمهيدي.</summary>
public class PyExamPresetItem : ObservableObject
{
    /// <summary>
    /// A plain property: replacing the challenge raises no notification. Only Added notifies
    /// bindings.
    /// </summary>
    public PyExamChallenge Challenge { get; set; } = new();

    private bool _added;

    public bool Added
    {
        get => _added;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one.
        set => SetProperty(ref _added, value);
    }
}

/// <summary>تقرير بطالب واحد (مجمّع محلياً).</summary>
public class PyExamStudentReport
{
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// TotalScore, SolvedCount and Rank stay 0 until they are assigned.
    /// </summary>
    public int TotalScore { get; set; }
    public int SolvedCount { get; set; }
    public int Rank { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so readers get no null by default.
    /// </summary>
    public Dictionary<string, PyExamResult> PerChallenge { get; set; } = new();
}

/// <summary>
/// A plain pair of code and name with no computed members.
/// </summary>
public class PyExamMyClass
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>سطر قابل للتعديل للمعلم في جدول تسليم التحديات.</summary>
public partial class PyExamChallengeSubmission : ObservableObject
{
    /// <summary>
    /// These fields are plain auto-properties that raise no notifications. Only the generated
    /// properties below notify a bound UI.
    /// </summary>
    public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public int Attempts { get; set; }
    public bool LastSuccess { get; set; }
    public string SubmittedCode { get; set; } = "";
    public string LastOutput { get; set; } = "";

    /// <summary>
    /// The toolkit's source generator turns each marked field into a public property (Score,
    /// Passed, EditScoreText) that raises change notifications. This is why the class must be
    /// partial.
    /// </summary>
    [ObservableProperty] private int _score;
    [ObservableProperty] private bool _passed;
    /// <summary>نص الدرجة المعروض والقابل للتعديل في خانة الإدخال.</summary>
    [ObservableProperty] private string _editScoreText = "";
}
