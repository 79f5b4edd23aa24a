/*
 * Backs a teacher's dashboard for one class: it keeps the class code and name, lists the class's
 * challenges and per-student reports fetched from the exam service, and holds the form used to add
 * a challenge. Load stores the code and name and starts a refresh, and the commands all read
 * ClassCode, so Load has to come first. Adding a challenge or removing a student reloads both
 * lists. The remaining commands copy the code to the clipboard or resolve another view model, hand
 * it the class code and push its page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Extensions.DependencyInjection;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using PyStudio.Views;

namespace PyStudio.ViewModels;

/// <summary>الأستاذ يدير فصلاً: التحديات ولوحة الطلاب والنتائج.</summary>
public partial class PyExamClassDashboardViewModel : BaseViewModel
{
    private readonly IPyExamService _exam;
    private readonly IServiceProvider _services;

    [ObservableProperty] private string _classCode = "";
    [ObservableProperty] private string _className = "";

    // نموذج إضافة تحدٍّ
    [ObservableProperty] private string _newTitle = "";
    [ObservableProperty] private string _newDescription = "";
    [ObservableProperty] private string _newStarterCode = "";
    [ObservableProperty] private string _newExpectedOutput = "";
    /// <summary>
    /// Kept as text for the form binding and only parsed when a challenge is submitted.
    /// </summary>
    [ObservableProperty] private string _newMaxScoreText = "10";
    /// <summary>
    /// The attribute also raises HasError, so anything bound to it updates whenever the message
    /// changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSuccess))] private string _successMessage = "";

    public ObservableCollection<PyExamChallenge> Challenges { get; } = new();
    public ObservableCollection<PyExamStudentReport> Students { get; } = new();

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);

    public PyExamClassDashboardViewModel(IPyExamService exam, IServiceProvider services)
    {
        _exam = exam;
        _services = services;
    }

    public void Load(string code, string name)
    {
        ClassCode = code;
        ClassName = name;
        // The task is discarded, so Load returns before the lists are filled.
        _ = RunRefresh(LoadAsync, "جارٍ التحميل...");
    }

    [RelayCommand]
    private Task Refresh() => RunRefresh(LoadAsync, "جارٍ التحميل...");

    private async Task LoadAsync()
    {
        // Each list is cleared only after its own fetch returns, so a failing fetch leaves that
        // list as it was.
        var ch = await _exam.GetChallengesAsync(ClassCode);
        Challenges.Clear();
        foreach (var c in ch) Challenges.Add(c);

        var rp = await _exam.GetClassReportAsync(ClassCode);
        Students.Clear();
        foreach (var s in rp) Students.Add(s);
    }

    [RelayCommand]
    private async Task AddChallenge()
    {
        ErrorMessage = "";
        SuccessMessage = "";
        if (string.IsNullOrWhiteSpace(NewTitle) || string.IsNullOrWhiteSpace(NewExpectedOutput))
        {
            ErrorMessage = "أدخل عنوان التحدي والمخرج المتوقع";
            return;
        }
        await RunSafe(async () =>
        {
            // Text that is not a number, or is zero or negative, falls back to 10: "abc" or "-3"
            // gives 10, while "25" gives 25.
            int max = int.TryParse(NewMaxScoreText, out var p) && p > 0 ? p : 10;
            // Order takes the current count, so with three challenges loaded the new one gets
            // Order 3 and goes after them.
            var ch = new PyExamChallenge
            {
                Title = NewTitle.Trim(),
                Description = NewDescription.Trim(),
                StarterCode = NewStarterCode,
                ExpectedOutput = NewExpectedOutput,
                MaxScore = max,
                Order = Challenges.Count,
            };
            if (!await _exam.AddChallengeAsync(ClassCode, ch))
            {
                ErrorMessage = "تعذّر إضافة التحدي";
                return;
            }
            // The form is cleared only after a successful add, so a failed attempt keeps what the
            // teacher typed.
            NewTitle = NewDescription = NewStarterCode = NewExpectedOutput = "";
            NewMaxScoreText = "10";
            // Reloading refreshes Challenges.Count, so the next added challenge gets a correct
            // Order.
            await LoadAsync();
            SuccessMessage = "✓ تمت إضافة التحدي";
        }, "جارٍ إضافة التحدي...");
    }

    [RelayCommand]
    private async Task RemoveStudent(PyExamStudentReport student)
    {
        if (student is null) return;
        // Cancelling the dialog returns before the service is called.
        if (!await Shell.Current.DisplayAlert("إزالة طالب",
                $"إزالة «{student.Name}» من الفصل؟", "نعم", "إلغاء")) return;
        await RunSafe(async () =>
        {
            // Reloading afterwards rebuilds Students from the service's report.
            await _exam.RemoveStudentAsync(ClassCode, student.Uid);
            await LoadAsync();
        }, "جارٍ الإزالة...");
    }

    [RelayCommand]
    private Task CopyJoinCode() => Clipboard.Default.SetTextAsync(ClassCode);

    [RelayCommand]
    private async Task OpenPresetLibrary()
    {
        // The page's view model gets the class code before it is pushed, so it opens scoped to
        // this class.
        var vm = _services.GetRequiredService<PyExamPresetLibraryViewModel>();
        vm.Load(ClassCode);
        await Shell.Current.Navigation.PushAsync(new PyExamPresetLibraryPage(vm));
    }

    [RelayCommand]
    private async Task OpenChallengeReview(PyExamChallenge challenge)
    {
        if (challenge is null) return;
        var vm = _services.GetRequiredService<PyExamChallengeReviewViewModel>();
        vm.Load(ClassCode, challenge);
        await Shell.Current.Navigation.PushAsync(new PyExamChallengeReviewPage(vm));
    }
}
