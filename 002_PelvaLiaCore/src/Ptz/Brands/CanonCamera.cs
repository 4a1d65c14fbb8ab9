/*
 * Builds Canon HTTP paths and query strings with static helpers and sends them through the
 * injected ICameraHttpClient. Values that Canon accepts only in fixed steps are snapped to the
 * measured palettes with Nearest before a query is built. Commands go out in one of two ways:
 * SendAsync sends them at once, in order, while Queue hands them to a keyed queue named after the
 * first query's parameter. Reads fetch info.cgi as text and the tracking config as JSON, and
 * return null when the response is not a success.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// Canon RA-AT001 over the camera's HTTP API. Issue a command with
/// <c>/-wvhttp-01-/control.cgi?&lt;query&gt;</c> (query strings, not JSON); read state from
/// <c>/-wvhttp-01-/info.cgi</c> (TSV). Canon drops commands sent too close together, so sends
/// queue here rather than racing: rapid changes use keyed latest-wins (<see cref="Queue"/>);
/// anything that must arrive uses <see cref="SendAsync"/>.
/// </summary>
public sealed class CanonCamera
{
    /// <summary>
    /// Every Queue call shares this queue; WhenQueueIdle and CancelQueue expose its idle task and
    /// its cancellation.
    /// </summary>
    private readonly KeyedLatestQueue _queue = new();
    private readonly ICameraHttpClient _client;

    public CanonCamera(ICameraHttpClient client) => _client = client;

    public const string BasePath = "/-wvhttp-01-/";
    public const string TrackingPath = "/cgi-addon/Auto_Tracking_RA-AT001/app_ctrl/";
    public const string OneShotFocusQuery = "c.1.focus.action=one_shot";

    /// <summary>
    /// The query is appended without escaping, so ControlPath("c.1.wb=auto") yields
    /// "/-wvhttp-01-/control.cgi?c.1.wb=auto".
    /// </summary>
    public static string ControlPath(string query) => BasePath + "control.cgi?" + query;
    public static string InfoPath => BasePath + "info.cgi";
    public static string StandbyPath(bool standby) => BasePath + "standby.cgi?cmd=" + (standby ? "standby" : "idle");
    public static string TrackingGetPath() => TrackingPath + "get_config.cgi";
    /// <summary>
    /// Key and value are inserted unescaped, e.g. TrackingSetPath("k", 3) gives
    /// "…/app_ctrl/update_config.cgi?k=3".
    /// </summary>
    public static string TrackingSetPath(string key, int value) => TrackingPath + $"update_config.cgi?{key}={value}";

    // --- Palette (Canon's measured progression; not promised uniform) -------
    public static readonly IReadOnlyList<int> ShutterDenominators = new[]
    { 2, 3, 4, 5, 6, 8, 9, 10, 12, 15, 17, 20, 24, 25, 30, 34, 40, 48, 50, 60,
      75, 90, 100, 120, 150, 180, 210, 250, 300, 360, 420, 500, 600, 720, 840,
      1000, 1200, 1400, 1700, 2000 };

    /// <summary>
    /// Entries are passed verbatim to IrisQueries, so snap a requested value with Nearest first.
    /// </summary>
    public static readonly IReadOnlyList<int> IrisValues = new[]
    { 180, 200, 220, 240, 260, 280, 310, 340, 370, 400, 440, 480, 520, 560,
      620, 670, 730, 800, 870, 950, 1000, 1100, 1200, 1400, 1500, 1600, 1700, 1900, 2100, 2200 };

    /// <summary>
    /// Ascending from 2000 to 15000 in uneven steps, so index arithmetic cannot replace Nearest.
    /// </summary>
    public static readonly IReadOnlyList<int> KelvinValues = new[]
    { 2000, 2020, 2040, 2060, 2080, 2110, 2130, 2150, 2170, 2200, 2220, 2250,
      2270, 2300, 2330, 2350, 2380, 2410, 2440, 2470, 2500, 2530, 2560, 2600,
      2630, 2670, 2700, 2740, 2780, 2820, 2860, 2900, 2940, 2990, 3030, 3080,
      3130, 3200, 3230, 3280, 3330, 3390, 3450, 3510, 3570, 3640, 3700, 3770,
      3850, 3920, 4000, 4080, 4170, 4300, 4350, 4440, 4550, 4650, 4760, 4880,
      5000, 5130, 5260, 5410, 5600, 5710, 5880, 6060, 6300, 6450, 6670, 6900,
      7140, 7410, 7690, 8000, 8330, 8700, 9090, 9520, 10000, 10530, 11110,
      11760, 12500, 13330, 14290, 15000 };

    /// <summary>Nearest value to the requested one, clamped to the discrete set.</summary>
    public static int? Nearest(int target, IReadOnlyList<int> values)
    {
        // Stays null only when values is empty. The strict < keeps the earlier entry on a tie: for
        // 2010 in KelvinValues, 2000 and 2020 are both 10 away, and 2000 wins. Targets outside the
        // range clamp to an end, e.g. 50000 gives 15000.
        int? best = null;
        foreach (var v in values)
            if (best is null || Math.Abs(v - target) < Math.Abs(best.Value - target)) best = v;
        return best;
    }

    // --- Query-string construction -------------------------------------------
    public static IReadOnlyList<string> ExposureQueries(CanonExposure mode) => mode switch
    {
        CanonExposure.FullAuto => new[] { "c.1.shooting=fullauto" },
        CanonExposure.Program => new[] { "c.1.shooting=manual", "c.1.exp=auto" },
        CanonExposure.Tv => new[] { "c.1.shooting=manual", "c.1.exp=tv" },
        CanonExposure.Av => new[] { "c.1.shooting=manual", "c.1.exp=av" },
        _ => new[] { "c.1.shooting=manual", "c.1.exp=manual" }
    };

    /// <summary>
    /// The mode query comes first on purpose, so Queue keys both ShutterQueries(60) and
    /// ShutterQueries(null) on "c.1.me.shutter.mode". That way a later choice competes with an
    /// earlier pending one.
    /// </summary>
    public static IReadOnlyList<string> ShutterQueries(int? denominator) => denominator is { } d
        ? new[] { "c.1.me.shutter.mode=speed", $"c.1.me.shutter={d}" }
        : new[] { "c.1.me.shutter.mode=auto" };

    public static IReadOnlyList<string> IrisQueries(int? value) => value is { } v
        ? new[] { "c.1.me.diaphragm.mode=manual", $"c.1.me.diaphragm={v}" }
        : new[] { "c.1.me.diaphragm.mode=auto" };

    /// <summary>Gain in tenths of a dB (Canon's native unit; e.g. 180 = 18 dB).</summary>
    public static IReadOnlyList<string> GainQueries(int? tenthsOfDb) => tenthsOfDb is { } v
        ? new[] { "c.1.me.gain.mode=manual", $"c.1.me.gain={v}" }
        : new[] { "c.1.me.gain.mode=auto" };

    public static string WhiteBalanceQuery(CanonWhiteBalance mode) => "c.1.wb=" + CanonEnums.RawValue(mode);
    public static string KelvinQuery(int kelvin) => $"c.1.wb.kelvin={kelvin}";
    public static string FocusModeQuery(bool auto) => "focus=" + (auto ? "auto" : "manual");
    public static string FocusDetectQuery(string value) => "c.1.focus.detect=" + value;
    public static string NdFilterQuery(string value) => "c.1.nd.filter=" + value;
    public static string NdModeQuery(string value) => "c.1.nd.mode=" + value;

    /// <summary>The lamp is chosen with <c>tally.mode</c>, sent alongside <c>tally</c>.</summary>
    public static string TallyQuery(CanonTally lamp, bool on) =>
        "tally=" + (on ? "on" : "off") + "&tally.mode=" + CanonEnums.RawValue(lamp);


    /// <summary>Fire one control query.</summary>
    public async Task<bool> SendAsync(string query, CancellationToken ct = default)
        => await SendAsync([query], ct);

    /// <summary>
    /// Each query is a separate GET, awaited before the next. A failed response only clears ok, and
    /// the remaining queries are still sent. An empty sequence returns true. An exception or
    /// cancellation from the client stops the loop and propagates.
    /// </summary>
    public async Task<bool> SendAsync(IEnumerable<string> queries, CancellationToken ct = default)
    {
        var ok = true;
        foreach (var q in queries)
        {
            var resp = await _client.GetAsync(ControlPath(q), ct).ConfigureAwait(false);
            if (!resp.IsSuccess) ok = false;
        }
        return ok;
    }

    /// <summary>Coalesce a burst of changes: only the latest value per parameter is sent.</summary>
    public void Queue(IReadOnlyList<string> queries)
    {
        // An empty list enqueues nothing.
        if (queries.Count == 0) return;
        // Key on the parameter name (the part before '='), so a stale value is dropped.
        var first = queries[0];
        // Example: ["c.1.shooting=manual", "c.1.exp=tv"] gives the key "c.1.shooting". Every
        // ExposureQueries result shares that key.
        var eq = first.IndexOf('=');
        // A query without '=' uses the whole string as its key.
        var key = eq >= 0 ? first[..eq] : first;
        // The lambda captures the list. The token comes from the queue when it runs the send, not
        // from the caller.
        _queue.Enqueue(key, ct => SendAsync(queries, ct));
    }

    public Task WhenQueueIdle => _queue.WhenIdle;
    public void CancelQueue() => _queue.Cancel();

    public async Task<bool> SetStandbyAsync(bool standby, CancellationToken ct = default)
    {
        // Goes to standby.cgi directly, bypassing both control.cgi and the queue.
        var resp = await _client.GetAsync(StandbyPath(standby), ct).ConfigureAwait(false);
        return resp.IsSuccess;
    }

    // --- Reads ----------------------------------------------------------------
    public async Task<CanonInfo?> ReadInfoAsync(CancellationToken ct = default)
    {
        var resp = await _client.GetAsync(InfoPath, ct).ConfigureAwait(false);
        // CanonInfo receives the raw TSV text. Any failed status yields null, not an empty info.
        return resp.IsSuccess ? new CanonInfo(resp.Text) : null;
    }

    public async Task<CanonTrackingConfig?> ReadTrackingAsync(CancellationToken ct = default)
    {
        var resp = await _client.GetAsync(TrackingGetPath(), ct).ConfigureAwait(false);
        // The tracking endpoint answers in JSON, so Data is parsed here rather than Text.
        return resp.IsSuccess ? CanonTrackingConfig.FromJson(resp.Data) : null;
    }

    public async Task<bool> SetTrackingAsync(string key, int value, CancellationToken ct = default)
    {
        // Sent immediately and not queued, so rapid calls are not coalesced.
        var resp = await _client.GetAsync(TrackingSetPath(key, value), ct).ConfigureAwait(false);
        return resp.IsSuccess;
    }
}
