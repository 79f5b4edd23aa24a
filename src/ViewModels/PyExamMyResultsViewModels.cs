/*
 * Loads the signed-in student's exam entries into a bindable list and opens a read-only answer
 * review only for entries whose ReviewOpen flag is set. To open a review, the results model
 * resolves PyExamExamReviewViewModel from the service provider, awaits its LoadAsync with the
 * entry's exam id and title, and only then pushes the review page. The review model fills its
 * rows, IsEmpty and score text from the tuple returned by GetMyExamReviewAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using PyStudio.Views;

namespace PyStudio.ViewModels;

/// <summary>نتائج الطالب ("نتائجي").</summary>
public partial class PyExamMyResultsViewModel : BaseViewModel
{
    public ObservableCollection<PyExamMyExamEntry> Exams { get; } = new();

    private readonly IPyExamExamService _examSvc;
    private readonly IServiceProvider _services;

    public PyExamMyResultsViewModel(IPyExamExamService examSvc, IServiceProvider services)
    {
        _examSvc = examSvc; _services = services;
        Title = "نتائجي";
        // Loading starts here without being awaited, so the constructor returns before Exams is
        // filled.
        RunRefresh(LoadAsync);
    }

    [RelayCommand] private Task Refresh() => RunRefresh(LoadAsync);

    private async Task LoadAsync()
    {
        var list = await _examSvc.GetMyExamsAsync();
        // Clearing first makes each refresh replace the list rather than append duplicates.
        Exams.Clear();
        foreach (var e in list) Exams.Add(e);
    }

    /// <summary>فتح مراجعة الامتحان (إذا فتحها المعلم)</summary>
    [RelayCommand]
    private async Task OpenReview(PyExamMyExamEntry exam)
    {
        if (exam is null) return;
        // When the review is closed, the student only sees an alert, and no review model is
        // resolved.
        if (!exam.ReviewOpen)
        {
            await Shell.Current.DisplayAlert("المراجعة مغلقة", "لم يفتح المعلم مراجعة هذا الامتحان بعد. ستظهر إجاباتك والتصحيح فور فتحها.", "حسناً");
            return;
        }
        var vm = _services.GetRequiredService<PyExamExamReviewViewModel>();
        await vm.LoadAsync(exam.ExamId, exam.Title);
        await Shell.Current.Navigation.PushAsync(new PyExamExamReviewPage(vm));
    }
}

/// <summary>مراجعة إجابات الطالب لامتحان/مسابقة (قراءة فقط، عربية)</summary>
public partial class PyExamExamReviewViewModel : BaseViewModel
{
    public ObservableCollection<PyExamReviewRow> Rows { get; } = new();

    private readonly IPyExamExamService _examSvc;

    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _scoreText = "";

    public PyExamExamReviewViewModel(IPyExamExamService examSvc) => _examSvc = examSvc;

    public async Task LoadAsync(string examId, string title)
    {
        Title = title;
        await RunSafe(async () =>
        {
            var (rows, score, total) = await _examSvc.GetMyExamReviewAsync(examId);
            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            IsEmpty = rows.Count == 0;
            // With rows present, a score of 7 and a total of 10 produce "نتيجتك: 7 من 10". With
            // zero rows, the placeholder text is shown whatever score and total hold.
            ScoreText = rows.Count == 0 ? "لا توجد إجابات لعرضها" : $"نتيجتك: {score} من {total}";
        }, "جارٍ التحميل...");
    }
}
