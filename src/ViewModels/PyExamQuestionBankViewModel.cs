/*
 * Shows the question bank loaded from IPyExamExamService. It lets the user import the ready-made
 * questions, add one typed into the form, delete one, and turn the ticked questions into a
 * revision or an exam. LoadAsync fills Questions from the constructor, after an import and after
 * an add. The CollectionChanged handler hooks each question's PropertyChanged, so ticking a
 * question's Selected flag raises SelectedCount and HasSelection. Most commands clear both
 * messages first and run their service calls inside RunSafe, reporting the outcome through
 * ErrorMessage or SuccessMessage.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.ViewModels;

/// <summary>بنك الأسئلة: استيراد الأسئلة الجاهزة، إضافة وحذف، وتكوين مراجعة أو امتحان من المحدد.</summary>
public partial class PyExamQuestionBankViewModel : BaseViewModel
{
    /// <summary>
    /// Used by every command that loads or saves; held for the view model's lifetime.
    /// </summary>
    private readonly IPyExamExamService _examSvc;

    /// <summary>
    /// Replaced whole by LoadAsync and shrunk one item at a time by DeleteQuestion; its handler is
    /// attached in the constructor.
    /// </summary>
    public ObservableCollection<PyExamBankQuestion> Questions { get; } = new();

    // Question form, as in the exam editor
    [ObservableProperty] string _qType = "mcq";
    [ObservableProperty] string _qUnit = "";
    [ObservableProperty] string _qText = "";
    [ObservableProperty] string _qCode = "";
    [ObservableProperty] string _qChoice1 = "";
    [ObservableProperty] string _qChoice2 = "";
    [ObservableProperty] string _qChoice3 = "";
    [ObservableProperty] string _qChoice4 = "";
    /// <summary>
    /// Kept as text so the entry can bind to it directly; AddQuestion parses it as a 1-based
    /// number, so "3" is stored as Correct = 2.
    /// </summary>
    [ObservableProperty] string _qCorrectIndexText = "1";
    [ObservableProperty] string _qAnswer = "";
    [ObservableProperty] string _qExp = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] string _errorMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSuccess))] string _successMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);
    public bool IsMcq => QType == "mcq";
    /// <summary>
    /// Recounted on every read and not cached, so the view sees a new value only when
    /// NotifySelection raises it.
    /// </summary>
    public int SelectedCount => Questions.Count(q => q.Selected);
    public bool HasSelection => SelectedCount > 0;

    /// <summary>
    /// IsMcq is computed from QType, so its change has to be raised by hand, or the MCQ-only fields
    /// would not follow the type.
    /// </summary>
    partial void OnQTypeChanged(string value) => OnPropertyChanged(nameof(IsMcq));

    public PyExamQuestionBankViewModel(IPyExamExamService examSvc)
    {
        _examSvc = examSvc;
        Title = "بنك الأسئلة";
        // Attached before the first load, so the questions that LoadAsync adds get their
        // PropertyChanged handler.
        Questions.CollectionChanged += OnQuestionsChanged;
        // Fire-and-forget: the bank loads from the constructor without being awaited.
        _ = RunRefresh(LoadAsync, "جارٍ التحميل...");
    }

    /// <summary>Each question's Selected flag moves SelectedCount and HasSelection.</summary>
    private void OnQuestionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Unhooks removed questions and hooks added ones, so a question's Selected change reaches
        // OnQuestionChanged while it is in the list.
        foreach (PyExamBankQuestion q in e.OldItems ?? Array.Empty<PyExamBankQuestion>()) q.PropertyChanged -= OnQuestionChanged;
        foreach (PyExamBankQuestion q in e.NewItems ?? Array.Empty<PyExamBankQuestion>()) q.PropertyChanged += OnQuestionChanged;
        // Any add or remove can change how many are ticked.
        NotifySelection();
    }

    private void OnQuestionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to other properties leave the selection count as it is.
        if (e.PropertyName == nameof(PyExamBankQuestion.Selected)) NotifySelection();
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
    }

    private async Task LoadAsync()
    {
        var list = await _examSvc.GetBankQuestionsAsync();
        // Cleared first so a reload replaces the list instead of appending to it.
        Questions.Clear();
        foreach (var q in list) Questions.Add(q);
    }

    [RelayCommand]
    private async Task ImportSeed()
    {
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            var (added, reason) = await _examSvc.ImportSeedQuestionsAsync();
            // An import that adds nothing counts as a failure and shows the service's reason as an
            // error; the list is reloaded only when something was added.
            if (added == 0) { ErrorMessage = reason; return; }
            SuccessMessage = reason;
            await LoadAsync();
        }, "جارٍ الاستيراد...");
    }

    /// <summary>Validates as the exam editor's AddQuestion does, then saves the question in the bank.</summary>
    [RelayCommand]
    private async Task AddQuestion()
    {
        ErrorMessage = ""; SuccessMessage = "";
        // Checked before the type branch, so both kinds of question need text.
        if (string.IsNullOrWhiteSpace(QText)) { ErrorMessage = "أدخل نص السؤال"; return; }

        // Any QType other than "mcq" is saved as "code", for example "text" becomes "code".
        var q = new PyExamBankQuestion { Type = IsMcq ? "mcq" : "code", Unit = QUnit, Q = QText, Code = QCode, Exp = QExp };
        if (IsMcq)
        {
            var choices = new List<string> { QChoice1, QChoice2, QChoice3, QChoice4 };
            // A choice made only of spaces counts as empty.
            if (choices.Any(string.IsNullOrWhiteSpace)) { ErrorMessage = "أدخل كل الاختيارات الأربعة"; return; }
            // Rejects "0", "5" and non-numbers such as "two".
            if (!int.TryParse(QCorrectIndexText, out var ci) || ci < 1 || ci > 4)
            { ErrorMessage = "رقم الإجابة الصحيحة يجب أن يكون بين 1 و4"; return; }
            q.Choices = choices;
            // Stored 0-based: the form's 1..4 becomes 0..3.
            q.Correct = ci - 1;
        }
        else
        {
            // A code question needs its expected output instead of choices.
            if (string.IsNullOrWhiteSpace(QAnswer)) { ErrorMessage = "أدخل الناتج المتوقع"; return; }
            q.Answer = QAnswer;
        }

        await RunSafe(async () =>
        {
            // On failure the form is left filled so the user can retry; it is cleared only after a
            // successful save.
            if (!await _examSvc.AddBankQuestionAsync(q)) { ErrorMessage = "تعذّر حفظ السؤال. تحقق من الإنترنت"; return; }
            QUnit = ""; QText = ""; QCode = "";
            QChoice1 = ""; QChoice2 = ""; QChoice3 = ""; QChoice4 = ""; QCorrectIndexText = "1";
            QAnswer = ""; QExp = "";
            SuccessMessage = "✓ أُضيف السؤال إلى البنك";
            // Reloaded so the new question arrives with the id the database gave it.
            await LoadAsync();
        }, "جارٍ الحفظ...");
    }

    [RelayCommand]
    private async Task DeleteQuestion(PyExamBankQuestion? q)
    {
        if (q is null) return;
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            // The row is removed locally only when the service reports success; there is no
            // reload.
            if (await _examSvc.DeleteBankQuestionAsync(q.Id)) Questions.Remove(q);
            else ErrorMessage = "تعذّر حذف السؤال";
        }, "جارٍ الحذف...");
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var q in Questions) q.Selected = true;
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var q in Questions) q.Selected = false;
    }

    [RelayCommand]
    private async Task CreateRevisionFromSelection()
    {
        // Taken before the prompt, so the count in the dialog and the questions sent stay the same
        // even if ticks change while the dialog is open.
        var selected = Questions.Where(q => q.Selected).ToList();
        if (selected.Count == 0) return;
        var title = await Shell.Current.DisplayPromptAsync("مراجعة جديدة", $"عنوان المراجعة ({selected.Count} سؤال)", "إنشاء", "إلغاء");
        // Cancel gives null; null or a blank title stops here without a message.
        if (string.IsNullOrWhiteSpace(title)) return;
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            if (await _examSvc.CreateRevisionAsync(title.Trim(), selected) is null) { ErrorMessage = "تعذّر إنشاء المراجعة"; return; }
            SuccessMessage = $"✓ أُنشئت المراجعة «{title.Trim()}» من {selected.Count} سؤال";
            // Ticks are cleared only after success, so a failed create keeps the selection for a
            // retry.
            ClearSelection();
        }, "جارٍ الإنشاء...");
    }

    /// <summary>
    /// Takes the exam editor's defaults: scope all, the question count as pass mark, 45 minutes.
    /// </summary>
    [RelayCommand]
    private async Task CreateExamFromSelection()
    {
        var selected = Questions.Where(q => q.Selected).ToList();
        if (selected.Count == 0) return;
        var title = await Shell.Current.DisplayPromptAsync("امتحان جديد", $"عنوان الامتحان ({selected.Count} سؤال)", "إنشاء", "إلغاء");
        if (string.IsNullOrWhiteSpace(title)) return;
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            // The pass mark follows the selection size: 12 ticked questions send a pass mark of
            // 12.
            if (await _examSvc.CreateExamFromBankAsync(title.Trim(), "all", selected.Count, 45, selected) is null)
            { ErrorMessage = "تعذّر إنشاء الامتحان. تحقق من الإنترنت"; return; }
            SuccessMessage = $"✓ أُنشئ الامتحان «{title.Trim()}» — افتحه من قائمة الامتحانات";
            ClearSelection();
        }, "جارٍ الإنشاء...");
    }
}
