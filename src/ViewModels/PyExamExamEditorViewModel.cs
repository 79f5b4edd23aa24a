/*
 * Collects an exam's title, pass mark, duration and target scope, plus a list of question drafts,
 * then sends them to the exam service. The question fields hold one reusable draft. AddQuestion
 * validates that draft, copies it into Questions as a multiple-choice or code-output question and
 * clears the fields for the next one. SaveExam checks for a title, at least one question and a
 * chosen class when scope is not "all". It then fills defaults for unparsable numbers, creates the
 * exam and leaves the page on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using System.Collections.ObjectModel;

namespace PyStudio.ViewModels;

public partial class PyExamExamEditorViewModel : BaseViewModel
{
    readonly IPyExamExamService  _examSvc;
    readonly IPyExamService      _classSvc;

    public ObservableCollection<PyExamQuestionDraft> Questions { get; } = new();
    public ObservableCollection<PyExamAdminClassSummary> Classes { get; } = new();

    [ObservableProperty] string _examTitle = "";
    [ObservableProperty] string _passMarkText = "";
    /// <summary>
    /// Starts at "45", which matches the fallback SaveExam uses when this text is not a positive
    /// integer.
    /// </summary>
    [ObservableProperty] string _durationText = "45";
    [ObservableProperty] bool _scopeIsAll = true;
    [ObservableProperty] PyExamAdminClassSummary? _selectedClass;

    // Question draft fields
    [ObservableProperty] string _qType = "mcq";
    [ObservableProperty] string _qUnit = "";
    [ObservableProperty] string _qText = "";
    [ObservableProperty] string _qCode = "";
    [ObservableProperty] string _qChoice1 = "";
    [ObservableProperty] string _qChoice2 = "";
    [ObservableProperty] string _qChoice3 = "";
    [ObservableProperty] string _qChoice4 = "";
    /// <summary>
    /// The user enters a one-based number from 1 to 4, and AddQuestion stores it minus one, so "3"
    /// becomes Correct = 2.
    /// </summary>
    [ObservableProperty] string _qCorrectIndexText = "1";
    [ObservableProperty] string _qAnswer = "";
    [ObservableProperty] string _qExp = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsMcq => QType == "mcq";

    /// <summary>
    /// IsMcq is computed, so it must be announced explicitly whenever QType changes or bindings to
    /// it would not refresh.
    /// </summary>
    partial void OnQTypeChanged(string value) => OnPropertyChanged(nameof(IsMcq));

    public PyExamExamEditorViewModel(IPyExamExamService examSvc, IPyExamService classSvc)
    {
        _examSvc = examSvc;
        _classSvc = classSvc;
        Title = "إنشاء امتحان";
        // This call is not awaited, so the constructor returns before Classes is filled.
        _ = LoadClassesAsync();
    }

    async Task LoadClassesAsync()
    {
        var classes = await _classSvc.GetAllClassesAsync();
        // Clearing before the refill keeps a repeated load from duplicating entries.
        Classes.Clear();
        foreach (var c in classes) Classes.Add(c);
    }

    [RelayCommand]
    void AddQuestion()
    {
        // Clearing first keeps an earlier message from lingering after a successful add.
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(QText)) { ErrorMessage = "أدخل نص السؤال"; return; }

        // Any QType other than "mcq" is treated as a code question.
        if (QType == "mcq")
        {
            var choices = new List<string> { QChoice1, QChoice2, QChoice3, QChoice4 };
            // All four choices are required, so a single blank choice rejects the whole question.
            if (choices.Any(string.IsNullOrWhiteSpace)) { ErrorMessage = "أدخل كل الاختيارات الأربعة"; return; }
            if (!int.TryParse(QCorrectIndexText, out var ci) || ci < 1 || ci > 4)
            { ErrorMessage = "رقم الإجابة الصحيحة يجب أن يكون بين 1 و4"; return; }

            Questions.Add(new PyExamQuestionDraft
            {
                Type = "mcq", Unit = QUnit, Q = QText, Code = QCode,
                Choices = choices, Correct = ci - 1, Exp = QExp
            });
        }
        else
        {
            if (string.IsNullOrWhiteSpace(QAnswer)) { ErrorMessage = "أدخل الناتج المتوقع"; return; }
            Questions.Add(new PyExamQuestionDraft
            {
                Type = "code", Unit = QUnit, Q = QText, Code = QCode,
                Answer = QAnswer, Exp = QExp
            });
        }

        // Reset question fields
        QUnit = ""; QText = ""; QCode = "";
        // QType is not reset, so the next draft keeps the same question type.
        QChoice1 = ""; QChoice2 = ""; QChoice3 = ""; QChoice4 = ""; QCorrectIndexText = "1";
        QAnswer = ""; QExp = "";
    }

    [RelayCommand]
    void RemoveQuestion(PyExamQuestionDraft q)
    {
        if (q != null) Questions.Remove(q);
    }

    [RelayCommand]
    async Task SaveExam()
    {
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(ExamTitle)) { ErrorMessage = "أدخل عنوان الامتحان"; return; }
        if (Questions.Count == 0) { ErrorMessage = "أضف سؤالاً واحداً على الأقل"; return; }
        if (!ScopeIsAll && SelectedClass == null) { ErrorMessage = "اختر الفصل المستهدف"; return; }

        await RunSafe(async () =>
        {
            // The scope is either "all" or "class:" followed by the class code. SelectedClass is
            // non-null here because of the earlier scope check.
            var scope = ScopeIsAll ? "all" : "class:" + SelectedClass!.Code;
            // A blank, non-numeric or non-positive pass mark falls back to the question count. For
            // example, five questions with an empty box give a pass mark of 5.
            int pass = int.TryParse(PassMarkText, out var p) && p > 0 ? p : Questions.Count;
            int dur  = int.TryParse(DurationText,  out var d) && d > 0 ? d : 45;
            // ToList passes the service a separate list rather than the bound collection.
            var created = await _examSvc.CreateExamAsync(ExamTitle, scope, pass, dur, Questions.ToList());
            // A null result sets the error and keeps the page open, so the entered exam is not
            // lost.
            if (created == null) { ErrorMessage = "تعذّر إنشاء الامتحان. تحقق من الإنترنت"; return; }
            // The current page is popped only after the exam is created.
            await Shell.Current.Navigation.PopAsync();
        }, "جارٍ الحفظ...");
    }
}
