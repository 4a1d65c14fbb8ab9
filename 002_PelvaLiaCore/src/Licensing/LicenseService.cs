/*
 * Holds the app's licence state, which is made of three parts: a verified key kept in preferences,
 * a trial whose start is kept in preferences and an optional secret store, and an UnlockAll switch
 * that overrides both. State resolves these in that order, and the pack and module checks build on
 * State. Activate and Remove replace or clear the key. RefreshDue and RefreshNowAsync contact the
 * store for plan keys and write each attempt's time to preferences so that attempts can be spaced.
 * Activate, Remove and an Active refresh swap the key under _gate and raise Changed after leaving
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Platform;
using System.Globalization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Licensing;

/// <summary>
/// Success is true with a null Message; a failure carries a localised Message from FailureMessage.
/// </summary>
public sealed record ActivationResult(bool Success, string? Message);

/// <summary>Owns the licence key, the plain trial and the user's choice to unlock all.</summary>
public sealed class LicenseService
{
    private readonly IPreferences _prefs;
    private readonly LicenseVerifier _verifier;
    private readonly LicenseRefreshClient _client;
    private readonly Func<DateTimeOffset> _now;
    private readonly ISecretStore? _secrets;
    private readonly object _gate = new();
    /// <summary>
    /// When set, the trial length is fixed for the service's lifetime and RefreshTrialLengthAsync
    /// does nothing.
    /// </summary>
    private readonly TimeSpan? _trialLengthOverride;
    private TimeSpan _trialLength;
    private DateTimeOffset _trialStart;
    private string? _key;
    /// <summary>
    /// Guarded by _gate and set while RefreshNowAsync runs, so an overlapping call returns null
    /// instead of sending a second request.
    /// </summary>
    private bool _refreshing;

    public LicenseService(
        IPreferences prefs,
        LicenseVerifier? verifier = null,
        LicenseRefreshClient? client = null,
        Func<DateTimeOffset>? now = null,
        ISecretStore? secrets = null,
        TimeSpan? trialLength = null)
    {
        _prefs = prefs;
        _verifier = verifier ?? new LicenseVerifier();
        _client = client ?? new LicenseRefreshClient();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _secrets = secrets;
        _trialLengthOverride = trialLength;
        _trialLength = trialLength ?? TrialLength.Effective(prefs, out _);
        // _trialLength is assigned before LoadTrial runs, so TrialEnds is valid as soon as
        // construction finishes.
        Load();
        LoadTrial();
    }

    /// <summary>
    /// Overrides everything: State reports Licensed and OwnedPacks returns every pack, even with no
    /// key or an expired key.
    /// </summary>
    public bool UnlockAll { get; set; }

    public bool IsDirectDistribution { get; init; }

    public VerifiedLicense? License { get; private set; }

    /// <summary>The message from the last refresh outcome, or null when there is none.</summary>
    public string? RefreshMessage { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Precedence is UnlockAll, then a held licence, then the trial. A held licence past its end
    /// reports Expired and does not fall back to a still-running trial.
    /// </summary>
    public LicenseState State
    {
        get
        {
            if (UnlockAll) return LicenseState.Licensed;
            if (License is not null) return License.IsExpired(_now()) ? LicenseState.Expired : LicenseState.Licensed;
            return TrialActive ? LicenseState.Trial : LicenseState.Unlicensed;
        }
    }

    public bool IsLicensed => State == LicenseState.Licensed;
    public bool IsUsable => State is LicenseState.Licensed or LicenseState.Trial;
    /// <summary>
    /// For example, a start at noon on day 0 with a 14-day length ends at noon on day 14.
    /// TrialActive compares the clock with this value using a strict less-than.
    /// </summary>
    public DateTimeOffset TrialEnds => _trialStart + _trialLength;

    /// <summary>Asks the licence site for the current trial length and stores it. Does nothing when the
    /// length was fixed at construction.</summary>
    public async Task RefreshTrialLengthAsync(TrialLengthClient? client = null, CancellationToken ct = default)
    {
        if (_trialLengthOverride is not null) return;
        // A null from the client leaves both the stored length and the current length unchanged.
        if (await (client ?? new TrialLengthClient()).FetchDaysAsync(ct).ConfigureAwait(false)
            is not { } days) return;
        TrialLength.StoreSiteDays(_prefs, days);
        // The length is recomputed through TrialLength.Effective rather than taken from `days`
        // directly, so whatever rule Effective applies still holds.
        var fresh = TrialLength.Effective(_prefs, out _);
        // Changed fires only when the effective length actually differs.
        if (fresh == _trialLength) return;
        _trialLength = fresh;
        Changed?.Invoke();
    }

    private bool TrialActive => _now() < TrialEnds;
    public int TrialDaysLeft => TrialLength.DaysLeft(_now(), TrialEnds);
    public string? Email => License?.Email;

    /// <summary>IDs of the packs this user may use.</summary>
    public IReadOnlySet<string> OwnedPacks
    {
        get
        {
            // A new set is built on every call, so callers may keep or modify it without touching
            // the service.
            if (UnlockAll) return new HashSet<string>(LicensePacks.All);
            if (State != LicenseState.Licensed) return new HashSet<string>();
            // The `!` holds because Licensed without UnlockAll requires a held licence.
            // License.Packs is null when the key carried no `packs`, and it is passed to Expand as
            // it is.
            return LicensePacks.Expand(License!.Packs);
        }
    }

    public bool OwnsPack(string pack) => OwnedPacks.Contains(pack);

    /// <summary>Whether a module is available to use, by the pack that contains it.</summary>
    /// <returns>True when <paramref name="module"/> is available to use.</returns>
    public bool IsModuleUnlocked(string module) => module switch
    {
        "cinematic" or "cinematicMotion" or "takeReview" or "isoRecording" => OwnsPack("movie"),
        "cameraPlacement" or "teleprompter" or "remoteGuests" or
        "stageDirection" or "creatorEffects" or "creatorAutoDirect" => OwnsPack("creators"),
        "commercialBreak" or "sportsReplay" or "sportsScoreboard" => OwnsPack("sports"),
        _ => OwnsPack(module),
    };

    /// <summary>
    /// A stored key that no longer verifies, for example one from a different major version, is
    /// erased. A validly signed key whose period has passed is kept, because Verify does not check
    /// the expiry date.
    /// </summary>
    private void Load()
    {
        var key = _prefs.GetString("com.talsafen.license.key");
        if (string.IsNullOrWhiteSpace(key))
            return;
        // The trimmed form is both verified and kept, so whitespace around the stored value is
        // tolerated.
        var result = _verifier.Verify(key.Trim(), _now());
        if (result.License is not null)
        {
            _key = key.Trim();
            License = result.License;
        }
        else
            _prefs.SetString("com.talsafen.license.key", null);
    }

    private void LoadTrial()
    {
        DateTimeOffset? earliest = null;
        // The secret store is optional. A null value from either source, or one that is not a
        // whole number, is skipped by TryParse.
        foreach (var raw in new[] { _secrets?.Get("com.talsafen.pelvalia-windows.trialStart"), _prefs.GetString("com.talsafen.pelvalia-windows.trialStart") })
        {
            if (!long.TryParse(raw, out var ms))
                continue;
            var candidate = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            // The earliest start found in either store wins.
            if (earliest is null || candidate < earliest)
                earliest = candidate;
        }
        // With no readable start in either store, the trial starts now.
        _trialStart = earliest ?? _now();
        // Written back to both stores.
        var milliseconds = _trialStart.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        // Because the earliest start is written to both stores, clearing one store does not
        // restart the trial while the other still holds the older value.
        _secrets?.Set("com.talsafen.pelvalia-windows.trialStart", milliseconds);
        _prefs.SetString("com.talsafen.pelvalia-windows.trialStart", milliseconds);
    }

    public ActivationResult Activate(string input)
    {
        // Every whitespace character is removed, including ones inside the key, so a key pasted
        // across lines still verifies. A null input becomes an empty key and fails as Malformed.
        var key = new string((input ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        var result = _verifier.Verify(key, _now());
        // The `!` relies on every Fail path in LicenseVerifier supplying a Failure. LicensedMajor
        // matters only for WrongMajor.
        if (result.License is null)
            return new ActivationResult(false, FailureMessage(result.Failure!.Value, result.LicensedMajor));
        // Changed is raised outside the lock.
        lock (_gate)
        {
            _key = key;
            License = result.License;
            RefreshMessage = null;
            // The whitespace-stripped key is what gets stored, so the next Load sees the same
            // form.
            _prefs.SetString("com.talsafen.license.key", key);
        }
        Changed?.Invoke();
        return new ActivationResult(true, null);
    }

    public void Remove()
    {
        lock (_gate)
        {
            _key = null;
            License = null;
            RefreshMessage = null;
            _prefs.SetString("com.talsafen.license.key", null);
            // Clearing the last-attempt time means a key activated later starts with no refresh
            // history.
            _prefs.SetString("com.talsafen.license.lastRefreshAttempt", null);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// WrongMajor fills in the key's major and the running major; for example, 1 and 2 produce
    /// version 1.x versus 2.x. IssuedInFuture and any other unlisted failure fall to the generic
    /// invalid text.
    /// </summary>
    public string FailureMessage(LicenseVerifyFailure f, int licensedMajor = 0) => f switch
    {
        LicenseVerifyFailure.Malformed => L10n.Get("That license key isn't formatted correctly."),
        LicenseVerifyFailure.VerificationUnavailable => L10n.Get("License verification is unavailable in this build."),
        LicenseVerifyFailure.Invalid => L10n.Get("That license key isn't valid."),
        LicenseVerifyFailure.WrongApp => L10n.Get("That license key is for a different app."),
        LicenseVerifyFailure.WrongMajor => L10n.Get(
            "That license covers version %lld.x. This is version %lld.x, which is a separate purchase.",
            licensedMajor, _verifier.RunningMajor),
        _ => L10n.Get("That license key isn't valid."),
    };

    /// <summary>Whether a refresh of the held plan key is due.</summary>
    /// <returns>True when the last refresh attempt is old enough that another is due.</returns>
    public bool RefreshDue()
    {
        // Only a held plan key with an expiry takes part, so lifetime keys never come due.
        if (_key is null || License is not { IsPlan: true, ExpiresAt: { } expires })
            return false;
        var settings = LicensePlanSettings.Current(_prefs);
        var attempt = _prefs.GetString("com.talsafen.license.lastRefreshAttempt");
        // The value is in Unix seconds, matching what RefreshNowAsync writes. A missing or
        // unparsable value counts as never attempted.
        var last = attempt is not null && long.TryParse(attempt, out var s)
            ? DateTimeOffset.FromUnixTimeSeconds(s)
            : (DateTimeOffset?)null;
        return LicenseRefreshPolicy.IsDue(_now(), expires, last, settings.RecheckInterval, settings.RefreshLead);
    }

    /// <summary>Runs a refresh if <see cref="RefreshDue"/>.</summary>
    /// <returns>The result of a refresh attempt, or null when one was not due.</returns>
    public async Task<LicenseRefreshResult?> RefreshIfDueAsync(CancellationToken ct = default)
        => RefreshDue() ? await RefreshNowAsync(ct).ConfigureAwait(false) : null;

    /// <summary>Contacts the license site for the held plan key once, whether or not a refresh is due.
    /// Returns null without contacting it when no plan key is held or a refresh is already running.</summary>
    /// <returns>The result of the refresh attempt, or null when none was made.</returns>
    public async Task<LicenseRefreshResult?> RefreshNowAsync(CancellationToken ct = default)
    {
        string? key;
        lock (_gate)
        {
            // The check and the claim share one lock, so two callers cannot both pass. The key is
            // copied so the request uses the key held at this moment.
            if (_key is null || License is not { IsPlan: true } || _refreshing)
                return null;
            _refreshing = true;
            key = _key;
        }
        try
        {
            // The attempt time is written before the request, so a failed or cancelled attempt
            // still counts towards RefreshDue's spacing.
            _prefs.SetString("com.talsafen.license.lastRefreshAttempt",
                _now().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            // Exceptions the client does not catch propagate to the caller, and the finally block
            // still clears _refreshing.
            var result = await _client.RefreshAsync(key, _verifier, _now(), ct).ConfigureAwait(false);
            switch (result.Status)
            {
                case LicenseRefreshStatus.Active:
                    lock (_gate)
                    {
                        _key = result.Key;
                        License = result.License;
                        RefreshMessage = null;
                        _prefs.SetString("com.talsafen.license.key", result.Key);
                    }
                    break;
                case LicenseRefreshStatus.Ended:
                    // Ended leaves the current key and licence in place, and State turns Expired
                    // once the key's own end date passes.
                    RefreshMessage = L10n.Get("This plan has ended. The key stops working when its period runs out.");
                    break;
                case LicenseRefreshStatus.Invalid:
                    RefreshMessage = L10n.Get("The store did not accept this key.");
                    break;
                case LicenseRefreshStatus.Busy:
                    RefreshMessage = L10n.Get("The store is busy. PelvaLia will try again later.");
                    break;
                // Failed passes on the client's message, such as a network error text or the
                // unexpected status code.
                default:
                    RefreshMessage = result.Message;
                    break;
            }
            // Raised for every outcome, not only Active, because RefreshMessage changes as well.
            Changed?.Invoke();
            return result;
        }
        finally
        {
            lock (_gate) { _refreshing = false; }
        }
    }
}
