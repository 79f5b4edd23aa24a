/*
 * Teacher-side view models for the exam list, a class leaderboard and a library of preset
 * challenges. Navigation follows one pattern: resolve the target view model from the service
 * provider, give it its data, then push a page built around it. The leaderboard and library models
 * store the class code passed to Load. Their later commands reuse that code, so Load must come
 * first, or they send an empty string. Deletion needs a confirmed alert, and the exam leaves the
 * local list only when the service reports success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using PyStudio.Views;

namespace PyStudio.ViewModels;

/// <summary>قائمة الامتحانات — للمعلم: إنشاء/إدارة.</summary>
public partial class PyExamExamsListViewModel : BaseViewModel
{
    public ObservableCollection<PyExamExamSummary> Exams { get; } = new();

    private readonly IPyExamExamService _examSvc;
    private readonly IServiceProvider _services;

    public PyExamExamsListViewModel(IPyExamExamService examSvc, IServiceProvider services)
    {
        _examSvc = examSvc; _services = services;
        Title = "الامتحانات";
    }

    /// <summary>
    /// The constructor does not load, so Exams stays empty until this command runs.
    /// </summary>
    [RelayCommand] private Task Refresh() => RunRefresh(LoadAsync);

    private async Task LoadAsync()
    {
        var list = await _examSvc.GetExamsAsync();
        Exams.Clear();
        foreach (var e in list) Exams.Add(e);
    }

    [RelayCommand]
    private async Task CreateExam()
    {
        // The editor page is pushed without any data being handed to its model first.
        var editor = _services.GetRequiredService<PyExamExamEditorViewModel>();
        await Shell.Current.Navigation.PushAsync(new PyExamExamEditorPage(editor));
    }

    [RelayCommand]
    private async Task OpenExam(PyExamExamSummary exam)
    {
        if (exam is null) return;
        var manage = _services.GetRequiredService<PyExamExamManageViewModel>();
        manage.Load(exam);
        await Shell.Current.Navigation.PushAsync(new PyExamExamManagePage(manage));
    }

    /// <summary>حذف الامتحان نهائياً (للمعلم/الأدمن).</summary>
    [RelayCommand]
    private async Task DeleteExam(PyExamExamSummary exam)
    {
        if (exam is null) return;
        // DisplayAlert returns true only for the "حذف" button, and cancelling returns before any
        // service call.
        if (!await Shell.Current.DisplayAlert("حذف الامتحان", "حذف «" + exam.Title + "» نهائياً؟\n\nسيُحذف معه: الأسئلة، مفتاح الإجابة، أكواد الطلاب، وكل النتائج المسلَّمة. لا يمكن التراجع.", "حذف", "إلغاء")) return;
        await RunSafe(async () =>
        {
            var ok = await _examSvc.DeleteExamAsync(exam.Id);
            // A false result leaves the exam in the list and explains the refusal instead.
            if (ok) Exams.Remove(exam);
            else await Shell.Current.DisplayAlert("تعذّر الحذف", "رفض السيرفر الحذف — تأكد أنك أدمن وأن قواعد الأمان محدَّثة ومنشورة.", "حسناً");
        }, "جارٍ الحذف...");
    }
}

/// <summary>لوحة الترتيب (للمعلم).</summary>
public partial class PyExamLeaderboardViewModel : BaseViewModel
{
    public ObservableCollection<PyExamStudentReport> Students { get; } = new();

    private readonly IPyExamService _exam;
    private string _classCode = "";

    public PyExamLeaderboardViewModel(IPyExamService exam) => _exam = exam;

    public void Load(string classCode, string className)
    {
        _classCode = classCode;
        // A null or empty class name falls back to the generic title.
        Title = string.IsNullOrEmpty(className) ? "الترتيب" : "ترتيب «" + className + "»";
        // The refresh is started without being awaited, so Load returns before the report arrives.
        RefreshAsync();
    }

    [RelayCommand] private Task Refresh() => RefreshAsync();

    private async Task RefreshAsync()
    {
        await RunRefresh(async () =>
        {
            var report = await _exam.GetClassReportAsync(_classCode);
            Students.Clear();
            // Rows keep the order returned by GetClassReportAsync, because no sorting happens
            // here.
            foreach (var s in report) Students.Add(s);
        });
    }
}

/// <summary>قائمة التحديات الجاهزة</summary>
public partial class PyExamPresetLibraryViewModel : BaseViewModel
{
    public ObservableCollection<PyExamPresetItem> Presets { get; } = new();

    private readonly IPyExamService _exam;
    private string _classCode = "";

    public PyExamPresetLibraryViewModel(IPyExamService exam) => _exam = exam;

    public void Load(string classCode)
    {
        _classCode = classCode;
        Title = "تحديات جاهزة";
        // Each Load rebuilds the items from the library. Because new items are created, every
        // Added flag starts false again.
        Presets.Clear();
        foreach (var p in PyExamChallengeLibrary.GetAll())
            Presets.Add(new PyExamPresetItem { Challenge = p });
    }

    [RelayCommand] private async Task AddPreset(PyExamPresetItem item)
    {
        // Null items and items already marked Added are ignored, so a challenge is not resent from
        // this list.
        if (item is null || item.Added) return;
        await RunSafe(async () =>
        {
            // Added is set only when the service returns true, so a failed item can still be
            // retried.
            if (await _exam.AddChallengeAsync(_classCode, item.Challenge)) item.Added = true;
        });
    }

    [RelayCommand] private async Task AddAll()
    {
        await RunSafe(async () =>
        {
            // Challenges are sent one at a time, in list order. Items whose call returns false
            // keep Added false, so running AddAll again retries only those.
            foreach (var item in Presets.Where(p => !p.Added))
                if (await _exam.AddChallengeAsync(_classCode, item.Challenge)) item.Added = true;
        }, "جارٍ إضافة كل التحديات...");
    }
}
