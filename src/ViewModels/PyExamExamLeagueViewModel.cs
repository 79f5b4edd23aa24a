/*
 * Shows the graded results of one exam and lets the user add them to a season as a round. Load
 * stores the exam id, sets the page title and starts a fetch. The Refresh command repeats that
 * fetch, which replaces the contents of Results. FinalizeToSeason gets the seasons and offers to
 * create one if there are none. It then picks the only season or asks the user to choose, adds and
 * finalizes the round, and reports the outcome through SuccessMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using System.Collections.ObjectModel;

namespace PyStudio.ViewModels;

/// <summary>ترتيب نتائج امتحان (مباشر من الموقع) — عرض فقط + إضافة للموسم.</summary>
public partial class PyExamExamLeagueViewModel : BaseViewModel
{
    private readonly IPyExamExamService _examSvc;

    public ObservableCollection<PyExamExamResultRow> Results { get; } = new();

    public PyExamExamLeagueViewModel(IPyExamExamService examSvc) { _examSvc = examSvc; }

    private string _examId = ""; [ObservableProperty] private string _successMessage = "";

    public void Load(string examId, string title)
    {
        _examId = examId;
        Title = "دوري: " + title;
        // The returned task is not awaited, so Load returns before the rows arrive; RunRefresh
        // shows the loading text while the fetch runs.
        RefreshAsync();
    }

    [RelayCommand] private Task Refresh() => RefreshAsync();

    private Task RefreshAsync() => RunRefresh(async () =>
    {
        var list = await _examSvc.GetExamResultsGradedAsync(_examId);
        // Clearing first makes each refresh replace the rows instead of appending to them.
        Results.Clear(); foreach (var r in list) Results.Add(r);
    }, "جارٍ التحميل...");

    /// <summary>إضافة نتائج الجولة (موجودة على الموقع) كنقاط للموسم المختار (أو إنشاء موسم).</summary>
    [RelayCommand]
    private async Task FinalizeToSeason()
    {
        var seasons = await _examSvc.GetSeasonsAsync();
        SuccessMessage = "";
        if (seasons.Count == 0)
        {
            bool make = await Shell.Current.DisplayAlert("لا يوجد موسم", "لا يوجد موسم حالياً. إنشاء موسم جديد؟", "نعم", "إلغاء");
            if (!make) return;
            var newId = await _examSvc.CreateSeasonAsync("الموسم الأول");
            if (newId is null) { SuccessMessage = "تعذّر إنشاء الموسم"; return; }
            seasons.Add(new PyExamSeasonSummary { Id = newId, Title = "الموسم الأول" });
        }
        // With exactly one season no prompt is shown; otherwise the action sheet returns the
        // chosen title, the cancel text, or null, and the next line handles the last two.
        string choice = seasons.Count == 1 ? seasons[0].Title
            : await Shell.Current.DisplayActionSheet("اختر الموسم", "إلغاء", null,
                seasons.Select(s => s.Title).ToArray());
        if (string.IsNullOrEmpty(choice) || choice == "إلغاء") return;
        // Seasons are matched by title, so if two seasons share a title the first one in the list
        // is used.
        var season = seasons.FirstOrDefault(s => s.Title == choice); if (season is null) return;

        await RunSafe(async () =>
        {
            // Title here is the page title set in Load, prefix included; only FinalizeRoundAsync's
            // result decides which message is shown.
            await _examSvc.AddRoundAsync(season.Id, _examId, Title);
            bool ok = await _examSvc.FinalizeRoundAsync(season.Id, _examId);
            // The count is the number of rows currently loaded in Results, not a number returned
            // by the service.
            SuccessMessage = ok ? $"✓ أُضيفت نتائج {Results.Count} طالب إلى «{season.Title}»" : "تعذّر الإضافة للموسم";
        }, "جارٍ الإضافة للموسم...");
    }
}
