/*
 * Decides whether the exam feature is unlocked. RefreshAsync reads the user's subscription record
 * through a client whose handler adds the id token. Save writes the outcome, the expiry and a
 * block reason to Preferences, and the public properties read them back from there. A stored
 * last-seen time catches a clock set backwards, and a stored last-check time limits how long an
 * unreachable server leaves the cached answer in force. RedeemPromoAsync spends a promo code,
 * writes a new subscription record and updates the same cache.
 */
using System.Text;
using System.Text.Json;
using PyStudio.Services.Interfaces;

namespace PyStudio.Services;

/// <summary>
/// Subscription check against pyexam_subscriptions/{uid} (expiresAt in Unix milliseconds). The
/// last answer is cached in Preferences: while the server can't be reached it stands for a few
/// days, and a device clock set back behind the latest time already seen blocks access.
/// </summary>
public class PyExamSubscriptionService : IPyExamSubscriptionService
{
    /// <summary>
    /// Ten minutes is 600,000 ms; a clock stepping back by less than this is not treated as
    /// tampering.
    /// </summary>
    private static readonly long ClockToleranceMs = (long)TimeSpan.FromMinutes(10).TotalMilliseconds;
    /// <summary>
    /// Three days is 259,200,000 ms.
    /// </summary>
    private static readonly long OfflineGraceMs = (long)TimeSpan.FromDays(3).TotalMilliseconds;

    private static string BaseUrl => Preferences.Get("pyexam_db_url", "https://exam-rtdb.example");

    private readonly IPyExamAuthService _auth;
    private readonly HttpClient _http;

    /// <summary>
    /// Serializes to {".sv":"timestamp"}, the database's server-value marker, which the server
    /// replaces with its own time when it writes.
    /// </summary>
    private static object ServerTimestamp =>
        new Dictionary<string, string> { [".sv"] = "timestamp" };

    public PyExamSubscriptionService(IPyExamAuthService auth)
    {
        _auth = auth;
        // Every request from this client passes through PyExamAuthHandler, which appends the auth
        // token.
        _http = new HttpClient(new PyExamAuthHandler(auth)) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public bool IsSubscribed => Preferences.Get("pyexam_sub_active", false);

    public DateTime? ExpiresAt
    {
        get
        {
            // 0 is the unset default, so ExpiresAt stays null until a check stores a positive
            // expiry.
            var ms = Preferences.Get("pyexam_sub_expires", 0L);
            return ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime : null;
        }
    }

    /// <summary>
    /// Before any check has run, this reports NoSubscription.
    /// </summary>
    public PyExamBlockReason LastBlockReason =>
        (PyExamBlockReason)Preferences.Get("pyexam_sub_reason", (int)PyExamBlockReason.NoSubscription);

    /// <summary>Returns IsSubscribed as it stands after the check.</summary>
    public async Task<bool> RefreshAsync()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var lastSeen = Preferences.Get("pyexam_sub_last_seen", 0L);
        // For example, with last seen at 1,000,000,000 and now at 999,000,000, the clock is
        // 1,000,000 ms behind. That is more than 600,000 ms, so access is blocked and the stored
        // expiry is kept.
        if (now < lastSeen - ClockToleranceMs)
            return Save(false, Preferences.Get("pyexam_sub_expires", 0L), PyExamBlockReason.ClockTampered);
        // Max stops last-seen from ever moving back, so repeated small steps back within the
        // tolerance cannot wind it down.
        Preferences.Set("pyexam_sub_last_seen", Math.Max(now, lastSeen));

        string? json = null;
        var uid = await GetUidAsync();
        if (uid is not null)
        {
            // Any failure leaves json null and takes the offline path; so does a failed sign-in,
            // which gives no uid.
            try { json = await _http.GetStringAsync($"{BaseUrl}/pyexam_subscriptions/{uid}.json"); }
            catch { }
        }

        if (json is null)
        {
            // Offline: the cached state stands until the grace period after the last good check.
            if (now - Preferences.Get("pyexam_sub_last_check", 0L) > OfflineGraceMs)
                return Save(false, Preferences.Get("pyexam_sub_expires", 0L), PyExamBlockReason.OfflineGraceExpired);
            // Within the grace period the cached flag is returned and nothing is written, so the
            // stored reason stays as it was.
            return IsSubscribed;
        }

        // This point is reached only after a successful read, and stamping the time here restarts
        // the grace period.
        Preferences.Set("pyexam_sub_last_check", now);
        long expiresAt = 0;
        // The REST API returns the literal text null for a node that doesn't exist, which means no
        // subscription record.
        if (json != "null")
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.Number)
                expiresAt = e.GetInt64();
        }

        // A missing expiresAt, a non-numeric one and a zero one all count as no subscription.
        if (expiresAt == 0)
            return Save(false, 0, PyExamBlockReason.NoSubscription);
        // The comparison uses this device's clock in ms, and an expiry equal to now counts as
        // expired.
        return expiresAt > now
            ? Save(true, expiresAt, PyExamBlockReason.None)
            : Save(false, expiresAt, PyExamBlockReason.Expired);
    }

    public async Task<(bool Ok, string Message)> RedeemPromoAsync(string code)
    {
        // Codes are trimmed and upper-cased first, so " abc1 " and "ABC1" name the same node.
        code = code.Trim().ToUpperInvariant();
        if (code.Length == 0)
            return (false, "أدخل كود الاشتراك");

        var uid = await GetUidAsync();
        if (uid is null)
            return (false, "تعذّر تسجيل الدخول. تحقق من الإنترنت");

        try
        {
            // Escaping keeps characters in the code from changing the path of the URL.
            var codeUrl = $"{BaseUrl}/pyexam_promo_codes/{Uri.EscapeDataString(code)}.json";
            var json = await _http.GetStringAsync(codeUrl);
            if (json == "null")
                return (false, "الكود غير صحيح");

            int days;
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                // A missing active flag counts as spent. GetBoolean throws on a value that isn't a
                // boolean, and the general catch turns that into the generic error.
                if (!root.TryGetProperty("active", out var active) || !active.GetBoolean())
                    return (false, "هذا الكود غير مُفعَّل أو مُستخدَم من قبل");
                // When days is missing or isn't an integer, 30 days is used.
                days = root.TryGetProperty("days", out var d) && d.TryGetInt32(out var n) ? n : 30;
            }

            // The code is marked used first, so a code is never spent twice.
            var used = JsonSerializer.Serialize(new { active = false, usedBy = uid, usedAt = ServerTimestamp });
            var mark = await _http.PatchAsync(codeUrl, new StringContent(used, Encoding.UTF8, "application/json"));
            if (!mark.IsSuccessStatusCode)
                return (false, "تعذّر تفعيل الكود");

            // The expiry counts from now on this device, not from any earlier expiry; for example,
            // 30 days adds 2,592,000,000 ms.
            var expiresAt = DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeMilliseconds();
            var sub = JsonSerializer.Serialize(new { expiresAt, code, createdAt = ServerTimestamp });
            var put = await _http.PutAsync($"{BaseUrl}/pyexam_subscriptions/{uid}.json",
                new StringContent(sub, Encoding.UTF8, "application/json"));
            if (!put.IsSuccessStatusCode)
                return (false, "تعذّر حفظ الاشتراك");

            // Stamping the last-check time treats a redeem as a good contact with the server,
            // which starts a new grace period.
            Preferences.Set("pyexam_sub_last_check", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Save(true, expiresAt, PyExamBlockReason.None);
            // ExpiresAt can't be null here, because Save has just stored a positive expiry.
            return (true, $"تم تفعيل اشتراكك حتى {ExpiresAt!.Value.ToLocalTime():yyyy-MM-dd}");
        }
        catch (HttpRequestException)
        {
            return (false, "تعذّر الاتصال. تحقق من الإنترنت وأعد المحاولة");
        }
        catch
        {
            return (false, "حدث خطأ أثناء التفعيل");
        }
    }

    /// <summary>
    /// Returning active lets each caller hand back the result in one statement.
    /// </summary>
    private static bool Save(bool active, long expiresAt, PyExamBlockReason reason)
    {
        Preferences.Set("pyexam_sub_active", active);
        Preferences.Set("pyexam_sub_expires", expiresAt);
        Preferences.Set("pyexam_sub_reason", (int)reason);
        return active;
    }

    private async Task<string?> GetUidAsync()
    {
        var token = await _auth.GetIdTokenAsync();
        // Uid is read only after a token has been obtained, because getting the token is what
        // first stores the uid on a new device.
        return token is null ? null : _auth.Uid;
    }
}
