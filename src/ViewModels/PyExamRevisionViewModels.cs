/*
 * Lists active exam revisions and plays one revision's questions one at a time. The list view
 * model loads revisions from the exam service and keeps only active ones. Admins can delete a
 * revision after confirming. Opening a revision resolves a player view model from the service
 * provider, loads it with the revision's id and title, and then pushes the player page. The player
 * holds the question list and a current index, and copies the question at that index into bindable
 * properties and fresh choice items. Revealing marks the player and every choice as revealed, and
 * each choice derives its highlight from its revealed, picked and correctness flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.ViewModels;

/// <summary>
/// قائمة المراجعات التي أدرجها الأستاذ للطلاب + (للأدمن) زر مسح.
/// </summary>
public partial class PyExamRevisionsViewModel : BaseViewModel
{
    private readonly IPyExamExamService _examSvc;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Read once from the class service in the constructor and not updated afterwards.
    /// </summary>
    [ObservableProperty] private bool _isAdmin;

    public ObservableCollection<PyExamRevisionSummary> Revisions { get; } = new();

    public PyExamRevisionsViewModel(IPyExamExamService examSvc, IPyExamService classSvc, IServiceProvider services)
    {
        _examSvc = examSvc; _services = services;
        Title = "المراجعات";
        IsAdmin = classSvc.IsAdmin;
        // The load is started but not awaited, so the view model can be shown before the list is
        // filled.
        _ = RunRefresh(LoadAsync, "جارٍ التحميل...");
    }

    [RelayCommand]
    private async Task DeleteRevision(PyExamRevisionSummary? rev)
    {
        if (rev == null) return;
        var page = Shell.Current!;
        bool ok = await page.DisplayAlert("حذف المراجعة", $"حذف «{rev.Title}» نهائياً؟ لن يعود الطلاب يرونها.", "حذف", "إلغاء");
        if (!ok) return;
        await RunSafe(async () =>
        {
            bool deleted = await _examSvc.DeleteRevisionAsync(rev.Id);
            // Removing by instance works because the command parameter is an item taken from
            // Revisions. If the server refuses, the list stays as it was and a message is shown.
            if (deleted) Revisions.Remove(rev);
            else await page.DisplayAlert("تعذّر الحذف", "رفض السيرفر الحذف — تأكد أنك أدمن وأن القواعد منشورة.", "حسناً");
        }, "جارٍ الحذف...");
    }

    [RelayCommand] private Task Refresh() => RunRefresh(LoadAsync, "جارٍ التحميل...");

    private async Task LoadAsync()
    {
        var list = await _examSvc.GetRevisionsAsync();
        // Clearing first makes every refresh replace the list instead of appending to it.
        Revisions.Clear();
        foreach (var r in list.Where(r => r.Active)) Revisions.Add(r);
    }

    [RelayCommand]
    private async Task OpenRevision(PyExamRevisionSummary? rev)
    {
        if (rev == null) return;
        // A new player is resolved for each open and loaded before its page is created.
        var vm = _services.GetRequiredService<PyExamRevisionPlayerViewModel>();
        await vm.LoadAsync(rev.Id, rev.Title);
        var player = new PyStudio.Views.PyExamRevisionPlayerPage(vm);
        await Shell.Current!.Navigation.PushAsync(player);
    }
}

/// <summary>
/// لاعب المراجعة: يعرض الأسئلة واحداً واحداً (نص + كود اختياري).
/// نوعان:
///  • MCQ — الطالب يختار خياراً فيخضر الصحيح ويحمرّ الذي اختاره (إن كان خطأ)؛
///    يمكن أيضاً كشف الإجابة بدون اختيار إن أراد.
///  • مقالي-يكشف — فقط زر «اكشف الإجابة» + شرح الأستاذ.
/// </summary>
public partial class PyExamRevisionPlayerViewModel : BaseViewModel
{
    private readonly IPyExamExamService _examSvc;
    private List<PyExamBankQuestion> _questions = new();
    /// <summary>
    /// Position in _questions. Next and Previous keep it within 0 to Count-1.
    /// </summary>
    private int _index;

    [ObservableProperty] private string _questionText = "";
    [ObservableProperty] private string _questionCode = "";
    [ObservableProperty] private string _unit = "";
    [ObservableProperty] private bool _isMcq;
    [ObservableProperty] private string _expectedAnswer = "";
    [ObservableProperty] private string _explanation = "";
    [ObservableProperty] private bool _revealed;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private bool _hasQuestions;

    public ObservableCollection<RevisionChoice> Choices { get; } = new();

    public PyExamRevisionPlayerViewModel(IPyExamExamService examSvc)
    {
        _examSvc = examSvc;
    }

    public async Task LoadAsync(string revisionId, string title)
    {
        Title = title;
        await RunSafe(async () =>
        {
            _questions = await _examSvc.GetRevisionQuestionsAsync(revisionId);
            _index = 0;
            HasQuestions = _questions.Count > 0;
            // With no questions, the bounds check in ShowCurrent returns at once and the displayed
            // fields keep their old values.
            ShowCurrent();
        }, "جارٍ التحميل...");
    }

    private void ShowCurrent()
    {
        // Guards against an empty list, where index 0 is already out of range.
        if (_index < 0 || _index >= _questions.Count) return;
        var q = _questions[_index];
        Unit = q.Unit;
        QuestionText = q.Q;
        QuestionCode = q.Code;
        // Only a type of exactly "mcq" gets choices. Any other type shows only the reveal path.
        IsMcq = q.Type == "mcq";
        ExpectedAnswer = q.Answer;
        Explanation = q.Exp;
        // Each move resets the reveal. The choices are rebuilt, so an earlier pick is lost when
        // returning to a question.
        Revealed = false;
        ProgressText = $"{_index + 1} / {_questions.Count}";
        Choices.Clear();
        if (IsMcq)
        {
            // A choice is correct when its position equals q.Correct. For example, Correct 2 marks
            // the third choice, and an out-of-range value marks none.
            for (int i = 0; i < q.Choices.Count; i++)
                Choices.Add(new RevisionChoice { Text = q.Choices[i], IsCorrect = i == q.Correct });
        }
    }

    [RelayCommand]
    private void Reveal()
    {
        Revealed = true;
        foreach (var c in Choices) c.Revealed = true;
    }

    [RelayCommand]
    private void PickChoice(RevisionChoice? choice)
    {
        // Once the answer is revealed, further picks are ignored, so only the first pick is
        // marked.
        if (choice == null || Revealed) return;
        choice.Picked = true;
        Reveal();
    }

    [RelayCommand]
    private void Next()
    {
        // With 5 questions the index stops at 4, and the progress text shows "5 / 5".
        if (_index < _questions.Count - 1) { _index++; ShowCurrent(); }
    }

    [RelayCommand]
    private void Previous()
    {
        if (_index > 0) { _index--; ShowCurrent(); }
    }
}

/// <summary>خيار MCQ مع ألوان الصحّة (أخضر للصحيح ولوّن خاصّ للخطأ الذي اختاره الطالب).</summary>
public partial class RevisionChoice : ObservableObject
{
    /// <summary>
    /// Revealed feeds both derived flags, while Picked below affects only ShowWrong.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCorrect)), NotifyPropertyChangedFor(nameof(ShowWrong))]
    private bool _revealed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWrong))]
    private bool _picked;

    public bool IsCorrect { get; set; }
    public string Text { get; set; } = "";
    public bool ShowCorrect => Revealed && IsCorrect;
    /// <summary>
    /// A correct pick raises ShowCorrect only, never ShowWrong.
    /// </summary>
    public bool ShowWrong => Revealed && Picked && !IsCorrect;
}
