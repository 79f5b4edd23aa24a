namespace PyStudio.Helpers;

/// <summary>The ad unit ids of the banner and the interstitial (placeholders until the ad account's ids are set).</summary>
public static class AdConfig
{
    public const string BannerId = "YOUR_BANNER_AD_UNIT_ID";
    public const string InterstitialId = "YOUR_INTERSTITIAL_AD_UNIT_ID";
}
