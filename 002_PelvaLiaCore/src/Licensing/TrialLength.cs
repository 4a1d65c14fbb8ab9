using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Licensing;

/// <summary>
/// The length of the plain trial: the built-in length, or a shorter one the licence site gave.
/// A stored value can only shorten the trial, never lengthen it.
/// </summary>
public static class TrialLength
{
    public const int DefaultDays = 14;
    public const string SiteDaysPreference = "com.talsafen.pelvalia-windows.trialDays";

    /// <summary>The trial length in force; <paramref name="fromSite"/> tells whether the site's value was used.</summary>
    public static TimeSpan Effective(IPreferences prefs, out bool fromSite)
    {
        fromSite = int.TryParse(prefs.GetString(SiteDaysPreference), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
                   && days >= 1 && days <= DefaultDays;
        return TimeSpan.FromDays(fromSite ? days : DefaultDays);
    }

    /// <summary>Saves the site's trial length for <see cref="Effective"/>.</summary>
    public static void StoreSiteDays(IPreferences prefs, int days) =>
        prefs.SetString(SiteDaysPreference, days.ToString(CultureInfo.InvariantCulture));

    /// <summary>Whole days left, counting a part day as a day; 0 once the trial has ended.</summary>
    public static int DaysLeft(DateTimeOffset now, DateTimeOffset ends) =>
        now >= ends ? 0 : (int)Math.Ceiling((ends - now).TotalDays);
}

/// <summary>
/// Asks the licence site how many days the trial runs. No site address is built in, so without
/// an <c>endpoint</c> it asks nothing and returns null; any failure also returns null.
/// </summary>
public sealed class TrialLengthClient
{
    private readonly HttpClient _http;
    private readonly Uri? _endpoint;

    public TrialLengthClient(HttpMessageHandler? handler = null, Uri? endpoint = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _endpoint = endpoint;
    }

    /// <summary>The site's trial length in days, from a reply such as <c>{"days":7}</c>; null when there is no usable answer.</summary>
    public async Task<int?> FetchDaysAsync(CancellationToken ct = default)
    {
        if (_endpoint is null || _endpoint.Scheme != Uri.UriSchemeHttps) return null;
        try
        {
            using var response = await _http.GetAsync(_endpoint, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("days", out var d)
                   && d.TryGetInt32(out var days) && days > 0
                ? days : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
