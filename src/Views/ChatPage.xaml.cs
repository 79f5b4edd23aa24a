/*
 * Chat page code that binds to a chat view model. It keeps the message list scrolled to the newest
 * entry and shows ApiKeyBanner while the view model reports no API key. It also counts finished
 * streaming runs and tries to show an interstitial ad on every third one. Ad events are attached
 * in OnAppearing and removed in OnDisappearing. _interstitialReady records whether a loaded ad is
 * waiting, and each close starts loading the next one.
 */
using PyStudio.ViewModels;
using System.Collections.Specialized;
using Plugin.MauiMtAdmob;
using Plugin.MauiMtAdmob.Extra;

namespace PyStudio.Views;

public partial class ChatPage : ContentPage
{
    private readonly ChatViewModel _vm;
    /// <summary>
    /// Never reset, so with InterstitialEvery at 3 an ad is tried after the 3rd, 6th, 9th and later
    /// finished responses.
    /// </summary>
    private int _aiResponseCount;
    /// <summary>
    /// Set only by the loaded event. It is cleared before each load request, on load failure and on
    /// close.
    /// </summary>
    private bool _interstitialReady;
    private const int InterstitialEvery = 3; // show after every N AI responses

    public ChatPage(ChatViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;

        // Any exception from assigning the ad id is swallowed, and the ad view is hidden either
        // way.
        try
        {
            BannerAdView.AdsId = Helpers.AdConfig.BannerId;
        }
        catch { }
        BannerAdView.IsVisible = false;

        _vm.Messages.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add && _vm.Messages.Count > 0)
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Waits 100 ms after the item is added, then scrolls to the last index, Count
                    // - 1.
                    await Task.Delay(100);
                    ChatList.ScrollTo(_vm.Messages.Count - 1,
                        position: ScrollToPosition.End,
                        animate: true);
                });
        };

        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChatViewModel.HasApiKey))
            {
                UpdateBannerVisibility();
            }

            // Track AI responses and show interstitial every N responses
            if (e.PropertyName == nameof(ChatViewModel.IsStreaming) && !_vm.IsStreaming && _vm.Messages.Count > 0)
            {
                // Reached each time IsStreaming turns false while messages exist. For example, a
                // count of 3 gives 3 % 3 == 0, so an ad is tried.
                _aiResponseCount++;
                if (_aiResponseCount % InterstitialEvery == 0)
                {
                    TryShowInterstitial();
                }
            }
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RefreshApiKeyStatus();
        UpdateBannerVisibility();

        // Load interstitial ad and subscribe to events
        CrossMauiMTAdmob.Current.OnInterstitialLoaded += OnInterstitialLoaded;
        // Each handler added here is removed in OnDisappearing, so repeated appearances do not
        // stack duplicate handlers.
        CrossMauiMTAdmob.Current.OnInterstitialFailedToLoad += OnInterstitialFailedToLoad;
        CrossMauiMTAdmob.Current.OnInterstitialClosed += OnInterstitialClosed;
        LoadInterstitial();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unsubscribe from ad events
        CrossMauiMTAdmob.Current.OnInterstitialLoaded -= OnInterstitialLoaded;
        CrossMauiMTAdmob.Current.OnInterstitialFailedToLoad -= OnInterstitialFailedToLoad;
        CrossMauiMTAdmob.Current.OnInterstitialClosed -= OnInterstitialClosed;
    }

    private void LoadInterstitial()
    {
        _interstitialReady = false;
        CrossMauiMTAdmob.Current.LoadInterstitial(Helpers.AdConfig.InterstitialId);
    }

    private void TryShowInterstitial()
    {
        // With no ready ad, this turn is skipped and only a new load starts. The next attempt
        // comes three responses later.
        if (_interstitialReady)
        {
            MainThread.BeginInvokeOnMainThread(() =>
                CrossMauiMTAdmob.Current.ShowInterstitial());
        }
        else
        {
            // Retry loading in background so one eventually is ready
            LoadInterstitial();
        }
    }

    private void OnInterstitialLoaded(object? sender, EventArgs e)
    {
        _interstitialReady = true;
    }

    private void OnInterstitialFailedToLoad(object? sender, MTEventArgs e)
    {
        _interstitialReady = false;
    }

    private void OnInterstitialClosed(object? sender, EventArgs e)
    {
        _interstitialReady = false;
        LoadInterstitial(); // preload next one
    }

    private void OnAdLoaded(object? sender, EventArgs e) { }
    private void OnAdFailedToLoad(object? sender, MTEventArgs e) { }


    private void UpdateBannerVisibility()
    {
        // Runs on the main thread whichever thread raised the change.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApiKeyBanner.IsVisible = !_vm.HasApiKey;
        });
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        await _vm.SendMessageDirectAsync();
    }

    private void OnStopClicked(object? sender, EventArgs e)
    {
        _vm.StopGeneration();
    }

    private async void OnGoToSettingsClicked(object? sender, EventArgs e)
    {
        // The "///" prefix makes this an absolute Shell route to settings.
        await Shell.Current.GoToAsync("///settings");
    }
}
