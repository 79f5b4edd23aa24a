/*
 * Checks the PyExam sign-in and subscription services against the backend TestHost starts,
 * steering them only through Preferences. The sign-in test shortens the backend's token lifetime
 * to force a refresh and restores it in a finally block, then points the auth URL at a closed port
 * to act offline. Subscription tests clear all stored subscription state first, then plant a
 * future last-seen time or an old last-check time to reach the clock and grace-period verdicts.
 * Tests that repoint a URL put the backend back with HeadlessPlatform.PointAt, since Preferences
 * outlive each test.
 */
using MauiHost;
using Microsoft.Maui.Storage;
using PyStudio.Services;
using PyStudio.Services.Interfaces;

namespace PyStudio.Tests;

public class SignInAndSubscriptionTests
{
    public SignInAndSubscriptionTests() => _ = TestHost.Backend;

    [Fact]
    public async Task SignInKeepsTheUidAcrossCallsRefreshesAndRuns()
    {
        // Without a stored uid and refresh token the first call signs up a new user instead of
        // reusing an earlier test's.
        TestHost.NewIdentity();
        // With a 1 s lifetime, the 1.1 s delay below leaves the first token expired.
        TestHost.Backend.TokenLifetimeSeconds = 1;
        try
        {
            var auth = new PyExamAuthService();
            var first = await auth.GetIdTokenAsync();
            var uid = auth.Uid;
            Assert.NotNull(first);
            Assert.NotNull(uid);

            // The token is about to expire, so the next call refreshes it for the same user.
            await Task.Delay(1100);
            var second = await auth.GetIdTokenAsync();
            Assert.NotEqual(first, second);
            Assert.Equal(uid, auth.Uid);

            // The refreshed token is accepted where the expired one is refused.
            var classroom = new PyExamService(auth);
            Assert.NotNull(await classroom.CreateClassAsync("After refresh"));

            // A new run of the app signs in as the same user from the kept refresh token.
            TestHost.Backend.TokenLifetimeSeconds = 3600;
            var nextRun = new PyExamAuthService();
            Assert.NotNull(await nextRun.GetIdTokenAsync());
            Assert.Equal(uid, nextRun.Uid);
        }
        finally
        {
            // Restored even when an assertion fails, because every later test shares this backend.
            TestHost.Backend.TokenLifetimeSeconds = 3600;
        }

        // Nothing listens on that port, so with no stored identity sign-in cannot succeed and the
        // service answers null rather than throwing.
        Preferences.Set("pyexam_auth_url", TestHost.ClosedUrl() + "/v1");
        try
        {
            TestHost.NewIdentity();
            var offline = new PyExamAuthService();
            Assert.Null(await offline.GetIdTokenAsync());
            Assert.Null(offline.Uid);
        }
        finally
        {
            HeadlessPlatform.PointAt(TestHost.Backend.BaseUrl);
        }
    }

    /// <summary>
    /// Removes the identity and every cached subscription value, so no earlier verdict, last-seen
    /// time or last-check time carries into the test.
    /// </summary>
    private static PyExamSubscriptionService NewSubscription()
    {
        TestHost.NewIdentity();
        foreach (var key in new[] { "pyexam_sub_active", "pyexam_sub_expires", "pyexam_sub_reason", "pyexam_sub_last_seen", "pyexam_sub_last_check" })
            Preferences.Remove(key);
        return new PyExamSubscriptionService(new PyExamAuthService());
    }

    [Fact]
    public async Task SubscriptionGateBlocksWithItsReasons()
    {
        var sub = NewSubscription();
        Assert.False(await sub.RefreshAsync());
        Assert.Equal(PyExamBlockReason.NoSubscription, sub.LastBlockReason);
        Assert.False(sub.IsSubscribed);

        // The blank code gets its own message, distinct from the unknown one, so whitespace alone
        // is treated as no code at all.
        Assert.Equal((false, "الكود غير صحيح"), await sub.RedeemPromoAsync(" no-such-code "));
        Assert.Equal((false, "أدخل كود الاشتراك"), await sub.RedeemPromoAsync("  "));
        Assert.False(sub.IsSubscribed);

        // The app has already seen a time a day later than the device clock now says.
        Preferences.Set("pyexam_sub_last_seen", DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds());
        Assert.False(await sub.RefreshAsync());
        Assert.Equal(PyExamBlockReason.ClockTampered, sub.LastBlockReason);
    }

    [Fact]
    public async Task UnreachableServerBlocksOnlyAfterTheGracePeriod()
    {
        var sub = NewSubscription();
        Assert.False(await sub.RefreshAsync());
        // Only the database URL is closed; auth still reaches the backend.
        Preferences.Set("pyexam_db_url", TestHost.ClosedUrl());
        try
        {
            // Within the grace period the last answer stands.
            Assert.False(await sub.RefreshAsync());
            Assert.Equal(PyExamBlockReason.NoSubscription, sub.LastBlockReason);

            // Four days back lies past the grace period, while a check moments ago lay within it.
            Preferences.Set("pyexam_sub_last_check", DateTimeOffset.UtcNow.AddDays(-4).ToUnixTimeMilliseconds());
            Assert.False(await sub.RefreshAsync());
            Assert.Equal(PyExamBlockReason.OfflineGraceExpired, sub.LastBlockReason);
        }
        finally
        {
            HeadlessPlatform.PointAt(TestHost.Backend.BaseUrl);
        }
    }
}
