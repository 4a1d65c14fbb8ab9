using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Licensing;

/// <summary>
/// Tunable timing for the subscription (Plan) license lifecycle, in one place so timing never drifts
/// (spec §6/§12.6).
/// <para><see cref="FutureIssuedTolerance"/> is the single enforced policy knob.
/// <see cref="RecheckInterval"/> and <see cref="RefreshLead"/> are defaults for host reference
/// implementations of the refresh scheduling and UI — <see cref="LicenseRefreshPolicy.IsDue"/> takes
/// them as plain parameters.</para>
/// <para>The constants below are the documented defaults and the single source of truth; a host can
/// override any of them (see <see cref="Current"/> and the keys). Non-positive values fall back to the default.</para>
/// </summary>
public sealed record LicensePlanSettings(
    TimeSpan RecheckInterval,
    TimeSpan RefreshLead,
    TimeSpan FutureIssuedTolerance)
{
    /// <summary>
    /// The key summaries below repeat these values, so change both together.
    /// </summary>
    public static readonly TimeSpan DefaultRecheckInterval = TimeSpan.FromHours(6);
    public static readonly TimeSpan DefaultRefreshLead = TimeSpan.FromDays(10);
    public static readonly TimeSpan DefaultFutureIssuedTolerance = TimeSpan.FromHours(24);

    /// <summary>Hours. Minimum spacing between automatic refresh attempts on launch. Default 6h.</summary>
    public const string RecheckIntervalHoursKey = "com.talsafen.license.recheckIntervalHours";

    /// <summary>Days. Start automatic refresh once the minted plan key is within this of expiring. Default 10 days.</summary>
    public const string RefreshLeadDaysKey = "com.talsafen.license.refreshLeadDays";

    /// <summary>Hours. A backend-host guard that limits how far ahead of "now" an ISSUED_AT timestamp may
    /// be before it is treated as untrustworthy. Default 24h.</summary>
    public const string FutureIssuedToleranceHoursKey = "com.talsafen.license.futureIssuedToleranceHours";

    /// <summary>The documented defaults — what non-UI code expects when nothing is set.</summary>
    public static LicensePlanSettings Defaults => new(DefaultRecheckInterval, DefaultRefreshLead, DefaultFutureIssuedTolerance);

    /// <summary>
    /// Reads the current settings. An unset or non-positive value falls back to its default.
    /// </summary>
    /// <param name="prefs">The preference store to read overrides from.</param>
    public static LicensePlanSettings Current(IPreferences prefs)
    {
        // unit sets the key's scale: 12 under RefreshLeadDaysKey gives 12 days, but under
        // RecheckIntervalHoursKey it gives 12 hours.
        TimeSpan Value(string key, TimeSpan fallback, Func<double, TimeSpan> unit)
        {
            var v = prefs.GetDouble(key, 0d);   // the store's "unset" default is 0, so <= 0 selects the fallback
            // Both checks must pass: the key must be present as a string and its number must be
            // above zero. For example, 0 or -2 for RefreshLeadDaysKey gives the 10-day default.
            return prefs.GetString(key) is not null && v > 0 ? unit(v) : fallback;
        }
        // Each setting falls back on its own, so overriding one key keeps the defaults for the
        // other two.
        return new LicensePlanSettings(
            Value(RecheckIntervalHoursKey, DefaultRecheckInterval, TimeSpan.FromHours),
            Value(RefreshLeadDaysKey, DefaultRefreshLead, TimeSpan.FromDays),
            Value(FutureIssuedToleranceHoursKey, DefaultFutureIssuedTolerance, TimeSpan.FromHours));
    }
}
