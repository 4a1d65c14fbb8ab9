using System.Net;
using System.Net.Http.Headers;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Updates;

/// <summary>Where a direct update check stands.</summary>
public enum DirectUpdateStateKind
{
    Idle,
    Checking,
    UpToDate,
    Available,
    /// <summary>A newer version exists but needs a newer Windows.</summary>
    NeedsNewerSystem,
    Failed,
}

/// <summary>
/// How the updater stands right now. The status line and the Update window both
/// read this.
/// </summary>
public sealed record DirectUpdateState(
    DirectUpdateStateKind Kind,
    UpdateManifest? Manifest = null,
    string? Detail = null)
{
    /// <summary>
    /// Shared value for the resting state; records compare by value, so any new Idle state equals
    /// this one too.
    /// </summary>
    public static readonly DirectUpdateState Idle = new(DirectUpdateStateKind.Idle);
}

/// <summary>
/// Checks for a newer PelvaLia and remembers the user's choices. A check that
/// fails says nothing unless the user asked.
/// </summary>
/// <remarks>
/// <para>
/// The skipped version is a single string, not a list, on purpose: the point is
/// calm, not a record of refusals.
/// </para>
/// <para>
/// Cancellation: the HTTP stack owns the connection, and the cancellation
/// contract is just the <see cref="CancellationToken"/> handed to
/// <see cref="CheckNowAsync"/> — cancel it and nothing of the check remains.
/// </para>
/// </remarks>
public sealed class DirectUpdateService
{
    public const string DefaultFeedUrl = "https://updates.example/downloads/pelvalia/windows/latest.json";

    /// <summary>
    /// These preference keys are what users already have saved; renaming one loses the stored
    /// value.
    /// </summary>
    public const string FeedKey = "PelvaLia.directUpdate.feedURL";
    public const string IntervalKey = "PelvaLia.directUpdate.intervalHours";
    public const string SkippedKey = "PelvaLia.directUpdate.skippedVersion";
    public const string LastCheckedKey = "PelvaLia.directUpdate.lastChecked";

    private readonly IPreferences _prefs;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly string _defaultFeed;

    public DirectUpdateService(
        IPreferences prefs,
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? now = null,
        string currentVersion = "",
        string currentBuild = "",
        string? systemVersion = null,
        string defaultFeedUrl = DefaultFeedUrl)
    {
        _prefs = prefs;
        // Own the client so a test can swap the transport (handler) without
        // leaking a real socket.
        _http = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(20) } : new HttpClient(handler, disposeHandler: false);
        // An injected clock lets tests fix "now" for both IsDue and LastChecked.
        _now = now ?? (() => DateTimeOffset.Now);
        _defaultFeed = defaultFeedUrl;
        // An empty argument means the build's own value is used; tests pass explicit ones.
        CurrentVersion = currentVersion.Length > 0 ? currentVersion : BuildInfo.Version;
        CurrentBuild = currentBuild.Length > 0 ? currentBuild : BuildInfo.Build.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Three fields only, e.g. 1.2.3 from 1.2.3.4.
        SystemVersion = systemVersion ?? Environment.OSVersion.Version.ToString(3);

        // Written in round-trip "O" form after each readable manifest; a missing or unparsable
        // value reads as null.
        LastChecked = DateTimeOffset.TryParse(prefs.GetString(LastCheckedKey),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var lastChecked)
            ? lastChecked
            : null;
    }

    public string CurrentVersion { get; }
    public string CurrentBuild { get; }
    public string SystemVersion { get; }

    /// <summary>Current status; the status line reads it.</summary>
    public DirectUpdateState State { get; private set; } = DirectUpdateState.Idle;

    /// <summary>When the feed was last asked. Kept across launches.</summary>
    public DateTimeOffset? LastChecked { get; private set; }

    /// <summary>Fires whenever the state changes. UI marshals to its own thread.</summary>
    public event Action? Changed;

    /// <summary>Where an available update's download button should send the user.</summary>
    public Action<string>? OpenUrl { get; set; }

    /// <summary>Where the manifest is fetched from.</summary>
    public string FeedUrl
    {
        // A missing or empty entry falls back to the built-in address, so clearing the field
        // restores it.
        get => _prefs.GetString(FeedKey) is { Length: > 0 } entered ? entered : _defaultFeed;
        // Null is stored as empty, which the getter treats as unset; trimming keeps stray spaces
        // out of Uri parsing.
        set => _prefs.SetString(FeedKey, (value ?? "").Trim());
    }

    /// <summary>Only what was entered; empty means the built-in address.</summary>
    public string EnteredFeedUrl => _prefs.GetString(FeedKey) ?? "";

    /// <summary>How often a check runs on its own, in hours; <c>0</c> means never.</summary>
    public double CheckIntervalHours
    {
        get
        {
            // A missing or unparsable value passes null, leaving the default to the policy;
            // invariant culture makes "2.5" read the same in every locale.
            var stored = _prefs.GetString(IntervalKey) is { } raw
                && double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var hours) ? hours : (double?)null;
            return DirectUpdatePolicy.IntervalHours(stored);
        }
        // Negative input is clamped to 0, which means never.
        set => _prefs.SetDouble(IntervalKey, Math.Max(0d, value));
    }

    public bool IsConfigured => FeedUrl.Length > 0;

    /// <summary>Start-up hook (called by the call site): asks only when the interval says to.</summary>
    public async Task CheckIfDueAsync(CancellationToken ct = default)
    {
        // A missing feed or an interval not yet due returns without touching State.
        if (!IsConfigured || !DirectUpdatePolicy.IsDue(LastChecked, _now(), CheckIntervalHours)) return;
        await CheckAsync(announcingFailure: false, ct).ConfigureAwait(false);
    }

    /// <summary>Asks now, and says when the try fails.</summary>
    public Task CheckNowAsync(CancellationToken ct = default) => CheckAsync(announcingFailure: true, ct);

    private async Task CheckAsync(bool announcingFailure, CancellationToken ct)
    {
        // Only absolute https addresses are asked; otherwise a silent check leaves State exactly
        // as it was.
        if (!Uri.TryCreate(FeedUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            if (announcingFailure)
                Set(new DirectUpdateState(DirectUpdateStateKind.Failed,
                    Detail: L10n.Get("The update address must be an https:// link.")));
            return;
        }

        // Checking is set only after the address passes, so a refused address never shows it.
        Set(new DirectUpdateState(DirectUpdateStateKind.Checking));
        // A cancelled token and the client's own timeout both arrive as TaskCanceledException and
        // are handled like a network failure.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // no-cache asks caches along the way to revalidate, so a newly published manifest is
            // not hidden behind a stored copy.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // Only 200 counts; any other status becomes a failure carrying its number.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new UpdateCheckException(L10n.Get("The update service answered with %lld.",
                    (long)response.StatusCode));
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var manifest = UpdateManifest.Parse(body)
                ?? throw new UpdateCheckException(L10n.Get("The data couldn’t be read because it isn’t in the correct format."));

            // LastChecked moves only after a readable manifest, so a failed attempt does not push
            // back the next automatic check.
            LastChecked = _now();
            _prefs.SetString(LastCheckedKey, LastChecked!.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            // The skipped version is read fresh on every check.
            var decision = DirectUpdatePolicy.Decide(CurrentVersion, CurrentBuild, manifest,
                SystemVersion, _prefs.GetString(SkippedKey));
            // Every decision other than these two shows as UpToDate.
            Set(decision.Kind switch
            {
                UpdateDecisionKind.Available => new DirectUpdateState(DirectUpdateStateKind.Available, decision.Manifest),
                UpdateDecisionKind.NeedsNewerSystem => new DirectUpdateState(DirectUpdateStateKind.NeedsNewerSystem,
                    Detail: decision.Required),
                _ => new DirectUpdateState(DirectUpdateStateKind.UpToDate),
            });
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or TaskCanceledException
                                       or UpdateCheckException
                                       or IOException)
        {
            // A check that fails says nothing unless the user asked.
            Set(announcingFailure
                ? new DirectUpdateState(DirectUpdateStateKind.Failed, Detail: ex.Message)
                : DirectUpdateState.Idle);
        }
    }

    /// <summary>Stops offering one version until something newer comes along.</summary>
    public void Skip(UpdateManifest manifest)
    {
        // Overwrites any earlier skip; only one version is ever remembered.
        _prefs.SetString(SkippedKey, manifest.Version);
        // The offer clears at once, without another check.
        Set(new DirectUpdateState(DirectUpdateStateKind.UpToDate));
    }

    /// <summary>Opens the download page. Returns false when the link can't be trusted.</summary>
    public bool OpenDownload(UpdateManifest manifest)
    {
        // Same https rule as the feed, so other schemes never reach OpenUrl.
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;
        // True means the link passed the check, whether or not a handler is attached.
        OpenUrl?.Invoke(uri.ToString());
        return true;
    }

    private void Set(DirectUpdateState state)
    {
        State = state;
        // Raised on the caller's thread, which after ConfigureAwait(false) can be a pool thread.
        Changed?.Invoke();
    }

    /// <summary>
    /// A private type lets the catch filter tell this class's own failures apart; its message is
    /// shown to the user.
    /// </summary>
    private sealed class UpdateCheckException : Exception
    {
        public UpdateCheckException(string message) : base(message) { }
    }
}
