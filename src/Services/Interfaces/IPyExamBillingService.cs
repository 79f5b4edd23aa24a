using System.Collections.Generic;
using System.Threading.Tasks;
using PyStudio.Models;

namespace PyStudio.Services.Interfaces
{
    /// <summary>
    /// The app store's subscriptions; IsAvailable is false where no store serves this install, and
    /// LastError says why the last call failed.
    /// </summary>
    public interface IPyExamBillingService
    {
        bool IsAvailable { get; }
        string? LastError { get; }

        Task<bool> HasActiveSubscriptionAsync();
        Task<List<PyExamPlan>> GetPlansAsync();
        /// <summary>
        /// Message is meant for display when Ok is false.
        /// </summary>
        Task<(bool Ok, string Message)> PurchaseAsync(string productId);
    }
}
