using System;
using System.Threading.Tasks;

namespace PyStudio.Services.Interfaces
{
    /// <summary>
    /// Subscription state; when IsSubscribed is false, LastBlockReason says why.
    /// </summary>
    public interface IPyExamSubscriptionService
    {
        bool IsSubscribed { get; }
        DateTime? ExpiresAt { get; }
        PyExamBlockReason LastBlockReason { get; }

        Task<(bool Ok, string Message)> RedeemPromoAsync(string code);
        /// <summary>
        /// Returns IsSubscribed after the check; when the server can't be reached, the cached state
        /// is what the properties report.
        /// </summary>
        Task<bool> RefreshAsync();
    }

    /// <summary>
    /// None means access is allowed; the other values distinguish missing, expired, clock-related
    /// and offline-grace denials.
    /// </summary>
    public enum PyExamBlockReason
    {
        None,
        NoSubscription,
        Expired,
        ClockTampered,
        OfflineGraceExpired
    }
}
