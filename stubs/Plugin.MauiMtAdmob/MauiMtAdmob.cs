// Stand-in for the ad plugin Plugin.MauiMtAdmob (not served here). No ads are shown: the banner is an
// empty view, an interstitial load reports that it failed, and show does nothing.
using Microsoft.Maui.Controls;
using Plugin.MauiMtAdmob.Extra;

namespace Plugin.MauiMtAdmob.Controls
{
    /// <summary>An ad banner; empty here.</summary>
    public class MTAdView : ContentView
    {
        public string AdsId { get; set; } = "";
    }
}

namespace Plugin.MauiMtAdmob.Extra
{
    public class MTEventArgs : EventArgs
    {
        public string ErrorMessage { get; set; } = "";
    }
}

namespace Plugin.MauiMtAdmob
{
    public class CrossMauiMTAdmob
    {
        public static CrossMauiMTAdmob Current { get; } = new();

        public event EventHandler? OnInterstitialLoaded;
        public event EventHandler<MTEventArgs>? OnInterstitialFailedToLoad;
        public event EventHandler? OnInterstitialClosed;

        public void LoadInterstitial(string adUnitId) =>
            OnInterstitialFailedToLoad?.Invoke(this, new MTEventArgs { ErrorMessage = "No ads on this platform." });

        public void ShowInterstitial() { }
    }
}
