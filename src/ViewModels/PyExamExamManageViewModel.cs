/*
 * Manages one exam through the exam service: its schedule, open state, review state, student links
 * and league page. Load copies an exam summary into the observable fields, and every command works
 * on that stored exam. Each service-backed command first clears both messages. It then runs its
 * work through RunSafe and changes local state only after the service reports success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using System.Collections.ObjectModel;

namespace PyStudio.ViewModels;

/// <summary>
/// إدارة الامتحان عبر الموقع:
/// جدولة النافذة الثابتة + مدة الامتحان لكل طالب، فتح/إغلاق الامتحان،
/// المراجعة، روابط الطلاب، والترتيب.
/// </summary>
public partial class PyExamExamManageViewModel : BaseViewModel
{
    private readonly IPyExamExamService _examSvc;
    private readonly IServiceProvider _services;

    [ObservableProperty] private string _examTitle = "";
    [ObservableProperty] private bool _active;
    [ObservableProperty] private bool _reviewOpen;

    // ── جدولة النافذة + المدة
    [ObservableProperty] private string _durationText = "45";
    /// <summary>
    /// Load sets this from whether the exam already has a start time.
    /// </summary>
    [ObservableProperty] private bool _useFixedWindow;
    [ObservableProperty] private DateTime _startDate = DateTime.Today;
    /// <summary>
    /// Defaults to 17:00 local time.
    /// </summary>
    [ObservableProperty] private TimeSpan _startTime = new(17, 0, 0);

    // ── روابط الطلاب
    [ObservableProperty] private string _webBaseUrl = "";
    public ObservableCollection<PyExamStudentLink> Links { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = "";
    [ObservableProperty] private string _successMessage = "";
    /// <summary>
    /// Raised again whenever ErrorMessage changes, through NotifyPropertyChangedFor.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public string ExamId => _exam.Id;
    public string Scope => _exam.Scope;
    /// <summary>
    /// Holds an empty summary until Load is called; ExamId and Scope read from it.
    /// </summary>
    private PyExamExamSummary _exam = new();

    public PyExamExamManageViewModel(IPyExamExamService examSvc, IServiceProvider services)
    {
        _examSvc = examSvc;
        _services = services;
        // Starts from the URL the service already holds, so the field shows the saved value.
        WebBaseUrl = examSvc.BaseWebUrl;
    }

    public void Load(PyExamExamSummary exam)
    {
        _exam = exam;
        ExamTitle = exam.Title;
        Active = exam.Active;
        ReviewOpen = exam.ReviewOpen;
        UseFixedWindow = exam.StartAt is not null;
        Title = exam.Title;
    }

    [RelayCommand]
    private async Task SaveWindow()
    {
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            // Empty, non-numeric, zero or negative text falls back to 45: "abc" or "0" gives 45,
            // while "60" gives 60.
            int duration = int.TryParse(DurationText, out var d) && d > 0 ? d : 45;
            DateTime? start = null, end = null;
            if (UseFixedWindow)
            {
                // The picked date and time are treated as local and converted to UTC; the end is
                // start plus duration, so 17:00 with 45 minutes ends at 17:45 local.
                var local = DateTime.SpecifyKind(StartDate.Date + StartTime, DateTimeKind.Local);
                start = local.ToUniversalTime();
                end = start.Value.AddMinutes(duration);
            }
            // Without a fixed window, start and end stay null and only the duration is sent.
            bool ok = await _examSvc.SetWindowAsync(_exam.Id, start, end, duration);
            if (!ok) { ErrorMessage = "تعذّر حفظ الجدولة"; return; }
            SuccessMessage = UseFixedWindow
                ? $"✓ تم الحفظ — يبدأ {StartDate:yyyy-MM-dd} الساعة {StartTime:hh\\:mm} لمدة {duration} دقيقة"
                : $"✓ تم الحفظ — مؤقت فردي {duration} دقيقة لكل طالب";
        }, "جارٍ الحفظ...");
    }

    [RelayCommand]
    private async Task ToggleActive()
    {
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            // Sends the opposite of the current flag and flips the local flag only on success, so
            // a failed call leaves the toggle unchanged.
            bool ok = await _examSvc.SetActiveAsync(_exam.Id, !Active);
            if (!ok) { ErrorMessage = "تعذّر التغيير"; return; }
            Active = !Active;
            SuccessMessage = Active ? "✓ الامتحان مفتوح الآن للطلاب" : "✓ تم إغلاق الامتحان";
        }, null);
    }

    [RelayCommand]
    private async Task ToggleReview()
    {
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            // Same pattern as ToggleActive: the local flag flips only after the service confirms.
            bool ok = await _examSvc.SetReviewOpenAsync(_exam.Id, !ReviewOpen);
            if (!ok) { ErrorMessage = "تعذّر التغيير"; return; }
            ReviewOpen = !ReviewOpen;
            SuccessMessage = ReviewOpen ? "✓ المراجعة مفتوحة — يرى الطلاب الآن إجاباتهم والتصحيح" : "✓ تم قفل المراجعة";
        }, null);
    }

    [RelayCommand]
    private void SaveWebBaseUrl() => _examSvc.BaseWebUrl = WebBaseUrl;

    [RelayCommand]
    private async Task GenerateLinks()
    {
        ErrorMessage = ""; SuccessMessage = "";
        await RunSafe(async () =>
        {
            // Sends the typed base URL to the service before the links are requested.
            SaveWebBaseUrl();
            var links = await _examSvc.GenerateStudentLinksAsync(_exam.Id, _exam.Scope);
            Links.Clear();
            foreach (var l in links) Links.Add(l);
            // An empty result still clears the old links and is reported as an error.
            if (links.Count == 0) ErrorMessage = "لا يوجد طلاب في نطاق هذا الامتحان";
            else SuccessMessage = $"✓ تم توليد {links.Count} رابط";
        }, "جارٍ توليد الروابط...");
    }

    [RelayCommand]
    private Task CopyLink(PyExamStudentLink? link)
    { if (link is not null) return Clipboard.SetTextAsync(link.Url); return Task.CompletedTask; }

    [RelayCommand]
    private Task CopyAllLinks()
        => Clipboard.SetTextAsync(string.Join("\n", Links.Select(l => l.Name + ": " + l.Url)));

    /// <summary>ترتيب نتائج هذا الامتحان + إضافتها كجولة في موسم.</summary>
    [RelayCommand]
    private async Task OpenLeague()
    {
        // Resolved from the service container; Load starts its results fetch before the page is
        // pushed.
        var vm = _services.GetRequiredService<PyExamExamLeagueViewModel>();
        vm.Load(_exam.Id, ExamTitle);
        await Shell.Current.Navigation.PushAsync(new Views.PyExamExamLeaguePage(vm));
    }
}
