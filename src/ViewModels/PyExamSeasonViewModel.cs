/*
 * Lists the seasons from the exam service and creates new ones from NewSeasonTitle. Choosing a
 * season loads its rounds and standings into two collections, shown while HasSelectedSeason is
 * true. _selected records which season those collections belong to, so deleting that season also
 * empties them. Failures are reported through StatusMessage.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.ViewModels;

/// <summary>المواسم: إنشاء موسم، وعرض جولاته وترتيبه العام، وحذفه.</summary>
public partial class PyExamSeasonViewModel : BaseViewModel
{
    private readonly IPyExamExamService _examSvc;
    /// <summary>
    /// The season whose rounds and standings are shown; null when none is.
    /// </summary>
    private PyExamSeasonSummary? _selected;

    [ObservableProperty] private string _newSeasonTitle = "";
    [ObservableProperty] private bool _hasSelectedSeason;

    public ObservableCollection<PyExamSeasonSummary> Seasons { get; } = new();
    public ObservableCollection<PyExamSeasonRound> Rounds { get; } = new();
    public ObservableCollection<PyExamSeasonStanding> Standings { get; } = new();

    public PyExamSeasonViewModel(IPyExamExamService examSvc)
    {
        _examSvc = examSvc;
        Title = "المواسم";
        // Fire-and-forget: the seasons load from the constructor without being awaited.
        _ = RunRefresh(LoadAsync, "جارٍ التحميل...");
    }

    private async Task LoadAsync()
    {
        var list = await _examSvc.GetSeasonsAsync();
        Seasons.Clear();
        foreach (var s in list) Seasons.Add(s);
    }

    [RelayCommand]
    private async Task CreateSeason()
    {
        var title = NewSeasonTitle.Trim();
        // Trimmed first, so a title made only of spaces does nothing.
        if (title.Length == 0) return;
        await RunSafe(async () =>
        {
            var id = await _examSvc.CreateSeasonAsync(title);
            if (id is null) { StatusMessage = "تعذّر إنشاء الموسم"; return; }
            // Added locally with the service's id instead of reloading; the summary's other fields
            // keep their defaults.
            Seasons.Add(new PyExamSeasonSummary { Id = id, Title = title });
            NewSeasonTitle = "";
        }, "جارٍ الإنشاء...");
    }

    [RelayCommand]
    private async Task SelectSeason(PyExamSeasonSummary? season)
    {
        if (season is null) return;
        await RunSafe(async () =>
        {
            // Both fetches finish before any state changes; if either throws, the earlier season's
            // lists stay as they were.
            var rounds = await _examSvc.GetSeasonRoundsAsync(season.Id);
            var standings = await _examSvc.GetSeasonStandingsAsync(season.Id);
            _selected = season;
            Rounds.Clear();
            foreach (var r in rounds) Rounds.Add(r);
            Standings.Clear();
            foreach (var s in standings) Standings.Add(s);
            HasSelectedSeason = true;
        }, "جارٍ التحميل...");
    }

    [RelayCommand]
    private async Task DeleteSeason(PyExamSeasonSummary? season)
    {
        if (season is null) return;
        if (!await Shell.Current.DisplayAlert("حذف الموسم", $"حذف «{season.Title}» نهائياً بجولاته ونقاطه؟ لا يمكن التراجع.", "حذف", "إلغاء"))
            return;
        await RunSafe(async () =>
        {
            // The row leaves the list only when the service reports success.
            if (!await _examSvc.DeleteSeasonAsync(season.Id)) { StatusMessage = "تعذّر حذف الموسم"; return; }
            Seasons.Remove(season);
            // Compares by reference: the details are cleared only when the deleted row is the one
            // currently shown.
            if (_selected == season)
            {
                _selected = null;
                Rounds.Clear();
                Standings.Clear();
                HasSelectedSeason = false;
            }
        }, "جارٍ الحذف...");
    }
}
