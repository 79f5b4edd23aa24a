// Stand-in for the app store's billing (Google Play), which this desktop build has none of.
// Compiled into the app; it always answers unpaid: no plans, no active subscription, and every
// purchase is refused.
using PyStudio.Models;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

public class PyExamBillingService : IPyExamBillingService
{
    private const string Unavailable = "متجر Google Play غير متاح على هذا الجهاز.";

    public bool IsAvailable => false;

    public string? LastError { get; private set; }

    public Task<bool> HasActiveSubscriptionAsync()
    {
        LastError = Unavailable;
        return Task.FromResult(false);
    }

    public Task<List<PyExamPlan>> GetPlansAsync() => Task.FromResult(new List<PyExamPlan>());

    public Task<(bool Ok, string Message)> PurchaseAsync(string productId)
    {
        LastError = Unavailable;
        return Task.FromResult((false, Unavailable));
    }
}
