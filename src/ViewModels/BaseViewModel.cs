using CommunityToolkit.Mvvm.ComponentModel;

namespace PyStudio.ViewModels;

/// <summary>What every view model shares: a title, busy and refresh flags and a status line.</summary>
public partial class BaseViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isRefreshing;
    [ObservableProperty] private string _statusMessage = "";

    /// <summary>Runs work while IsBusy is set; an exception becomes the status message.</summary>
    protected async Task RunSafe(Func<Task> work, string? busyText = null)
    {
        IsBusy = true;
        if (busyText is not null) StatusMessage = busyText;
        try
        {
            await work();
            if (busyText is not null && StatusMessage == busyText) StatusMessage = "";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>RunSafe for a pull-to-refresh: IsRefreshing ends with it.</summary>
    protected async Task RunRefresh(Func<Task> work, string? busyText = null)
    {
        try { await RunSafe(work, busyText); }
        finally { IsRefreshing = false; }
    }
}
