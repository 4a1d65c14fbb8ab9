using System.Globalization;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// Stream settings, bound to the destinations already configured: size, frame rate,
/// bandwidth, the test, the bitrate watchdog that steps DOWN (raising never), the
/// verification wait, hold-stream-for-sync, the chat check that keeps a broadcast alive,
/// SnapSplash announcements, and the footer that says which platforms are supported.
///
/// Testing the connection is IO, so the view wires the actual measurement in through
/// <see cref="StreamingHub.SpeedTest"/> and this model keeps the state mechanics.
/// </summary>
public sealed class StreamingSettingsViewModel
{
    readonly Studio _studio;
    readonly System.Func<ControlLevel> _level;
    readonly StreamingPreferences _prefs;

    public const double FloorMin = 0.05, FloorMax = 1.0, FloorStep = 0.05;
    public const double IngestMin = 1, IngestMax = 15;
    public const double StopFadeMin = 0, StopFadeMax = 5;
    public const double ReconnectMaxMinutes = 30;
    public const double HoldMin = 0.1, HoldMax = 3.0;
    public const double SoundMin = -200, SoundMax = 500;

    public StreamingSettingsViewModel(Studio studio, System.Func<ControlLevel> level = null)
    {
        _studio = studio;
        // Without a level provider every check behaves as Full.
        _level = level ?? (() => ControlLevel.Full);
        _prefs = new StreamingPreferences(studio.Preferences);
        Book = StreamingHub.BookFor(studio);
    }

    public DestinationBook Book { get; }
    /// <summary>Raised whenever a setting or the state of a test changes.</summary>
    public event System.Action Changed;
    AppSettings S => _studio.Settings;
    void Save()
    {
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    // ---- Stream settings ----

    public bool IsMore => _level() >= ControlLevel.More;
    public bool IsFull => _level() >= ControlLevel.Full;

    /// <summary>Bandwidth and venue belong where streaming belongs: for someone who does
    /// not stream live they are production detail and stay out of the way.</summary>
    public bool QualityShown => IsMore || VenueAdviceMessage != null;

    /// <summary>The venue bitrate samples kept in settings; entries that can't be read are skipped.</summary>
    public System.Collections.Generic.IReadOnlyList<VenueBitrateSample> Samples =>
        S.VenueBitrateSamples.Select(VenueBitrateSample.FromJson)
            .Where(s => s is not null).Select(s => s!).ToList();

    /// <summary>Venue advice for the current stream size, from the stored samples.</summary>
    public VenueAdvice Advice =>
        VenueBitrateAdvice.Advise(Samples, S.StreamSize, 6);

    /// <summary>User-facing venue recommendation; deliberately not a diagnostic dump.</summary>
    public string VenueAdviceMessage
    {
        get
        {
            // A null message means no advice, and only real messages are localized.
            var message = VenueBitrateAdvice.Message(Advice);
            return message is null ? null : L10n.Get(message);
        }
    }

    public static string SizeName(StreamSize s) => L10n.Get(s.DisplayName());
    public StreamSize Size { get => S.StreamSize; set { S.StreamSize = value; Save(); } }

    public static string FrameRateName(StreamFrameRate r) => L10n.Get(r == StreamFrameRate.Fps25 ? "25 fps" : "30 fps");
    public StreamFrameRate FrameRate { get => S.StreamFrameRate; set { S.StreamFrameRate = value; Save(); } }

    public static string AudioName(StreamAudioQuality q) => L10n.Get(q.DisplayName());
    public StreamAudioQuality AudioQuality { get => S.StreamAudioQuality; set { S.StreamAudioQuality = value; Save(); } }

    // ---- Bandwidth ----

    /// <summary>How many destinations are enabled; the bandwidth estimate counts each of them.</summary>
    public int EnabledStreams => Book.Items.Count(d => d.IsEnabled);

    /// <summary>
    /// The per-stream need (video plus audio) is multiplied by the enabled destinations. Max(1, …)
    /// keeps the estimate at one stream's worth when none are enabled, instead of zero. For
    /// example, if video were 2500 and audio 128 kbps, two streams would give 5256 kbps.
    /// </summary>
    public int BandwidthKbps =>
        (S.StreamSize.VideoBitrateKbps() + S.StreamAudioQuality.BitrateKbps())
        * System.Math.Max(1, EnabledStreams);

    /// <summary>
    /// The invariant culture keeps the decimal point a dot. 5256 kbps shows as "5.3 Mbps", 1000 as
    /// "1.0 Mbps" and 999 as "999 kbps".
    /// </summary>
    public string BandwidthText => BandwidthKbps >= 1000
        ? string.Create(CultureInfo.InvariantCulture, $"{BandwidthKbps / 1000.0:0.0} Mbps")
        : $"{BandwidthKbps} kbps";

    /// <summary>Detail shown only when more than one stream is enabled.</summary>
    public string StreamsNote => EnabledStreams > 1
        ? L10n.Get("(%lld streams)", EnabledStreams) : null;

    public bool IsTesting { get; private set; }
    public string SpeedResult { get; private set; }
    /// <summary>Whether the measured uplink was enough for the current plan.</summary>
    public bool SpeedOk { get; private set; }
    /// <summary>Set only when the measurement didn't fit.</summary>
    public BitrateRecommendation Recommendation { get; private set; }
    public bool CanSpeedTest => StreamingHub.SpeedTest != null && !IsTesting;

    /// <summary>Runs the wired measurement against the bandwidth the current plan needs.</summary>
    public async System.Threading.Tasks.Task RunSpeedTestAsync(
        System.Threading.CancellationToken ct = default)
    {
        var measure = StreamingHub.SpeedTest;
        // The hub is read once, so reassigning it mid-run doesn't affect this test. The IsTesting
        // check stops a second run from overlapping one already in progress.
        if (measure is null || IsTesting) return;
        // IsTesting is set and announced before the first await, so the view can disable the
        // button while measuring.
        IsTesting = true;
        Changed?.Invoke();
        // Cancellation is not caught: it reaches the caller and leaves the previous result and
        // recommendation in place. The finally still clears IsTesting.
        try
        {
            // The requirement is taken from the settings as they are when the test starts.
            var requiredKbps = BitrateAdviceExplanation.RequiredKbpsWithMargin(
                S.StreamSize, S.StreamAudioQuality, EnabledStreams);
            ApplySpeedResult(await measure(requiredKbps, ct));
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            // Any measurement failure is shown as a failed test.
            ApplySpeedResult(null);
        }
        finally { IsTesting = false; Changed?.Invoke(); }
    }

    /// <summary>Apply a measured uplink (also directly testable with a constructed result).</summary>
    public void ApplySpeedResult(SpeedTestResult r)
    {
        // A missing result and a non-positive speed both count as a failed test. The earlier
        // recommendation is cleared so no switch button is left over from a previous run.
        if (r is null || r.BestKbps <= 0)
        {
            SpeedResult = L10n.Get("Test failed - check connection");
            SpeedOk = false;
            Recommendation = null;
            return;
        }

        var mbps = BitrateAdviceExplanation.FormatKbps(r.BestKbps);
        SpeedOk = r.Ok;
        SpeedResult = r.Ok ? L10n.Get("%@ upload - OK", mbps) : L10n.Get("%@ - may be insufficient", mbps);
        // A recommendation exists only when the test did not pass, so SuggestedSize is always null
        // after a passing test.
        Recommendation = r.Ok
            ? null
            : BitrateAdviceExplanation.Recommend(r.BestKbps, S.StreamSize, S.StreamAudioQuality, EnabledStreams);
    }

    /// <summary>The size the test thinks fits, when it isn't the current one — null
    /// otherwise, so the switch button only appears when it has somewhere to go.</summary>
    public StreamSize? SuggestedSize => Recommendation?.SuggestedSize is { } s && s != S.StreamSize ? s : null;
    public string SwitchLabel => SuggestedSize is { } s ? L10n.Get("Switch to %@", SizeName(s)) : null;
    /// <summary>
    /// This goes through Size, so it saves and raises Changed. Because SuggestedSize compares
    /// against the current size, it becomes null after the switch and the button disappears.
    /// </summary>
    public void SwitchToSuggested() { if (SuggestedSize is { } s) Size = s; }

    // ---- Bitrate watchdog ----

    public bool Adaptive { get => S.StreamAdaptiveBitrateEnabled; set { S.StreamAdaptiveBitrateEnabled = value; Save(); } }
    /// <summary>
    /// Clamped on read as well as on write, so a stored 0 reads as 0.05 and a stored 2 as 1.0
    /// without rewriting settings.
    /// </summary>
    public double Floor { get => System.Math.Clamp(S.StreamBitrateFloorFraction, FloorMin, FloorMax); set { S.StreamBitrateFloorFraction = System.Math.Clamp(value, FloorMin, FloorMax); Save(); } }

    /// <summary>The readout names the exact bitrate the floor implies for the CURRENT
    /// size, so when the size changes (above) the readout follows. Uses the very same
    /// <see cref="AdaptiveBitratePlan.Floor"/> the watchdog uses, so the control never shows a
    /// number the watchdog won't.</summary>
    public string FloorReadout => AdaptiveBitrateEvent.Format(
        AdaptiveBitratePlan.Floor(AdaptiveBitratePlan.Ceiling(S.StreamSize), Floor));

    // ---- Backpressure ----

    /// <summary>Most captured frames allowed to sit waiting to be encoded.</summary>
    public int FrameBacklogLimit
    {
        // Reads and writes both pass through FrameBacklog.Clamp, so an out-of-range stored value
        // never reaches the slider.
        get => FrameBacklog.Clamp(S.BroadcastFrameBacklogLimit);
        set { S.BroadcastFrameBacklogLimit = FrameBacklog.Clamp(value); Save(); }
    }
    /// <summary>The limit as the readout beneath the slider.</summary>
    public string FrameBacklogReadout => L10n.Get("%lld frames", FrameBacklogLimit);

    /// <summary>
    /// Never below one second: a stored 0 or negative value reads as 1.
    /// </summary>
    public double IngestSeconds { get => System.Math.Max(1, S.IngestVerifySeconds); set { S.IngestVerifySeconds = System.Math.Max(1, value); Save(); } }
    public static string IngestReadout(double v) => L10n.Get("%@ sec", v.ToString("0", CultureInfo.InvariantCulture));

    public double ReconnectMinutes
    {
        // Stored in seconds, shown in whole minutes. Math.Round rounds halves to even, so 150 s
        // reads as 2 and 210 s as 4.
        get => System.Math.Round(S.StreamReconnectWindowSeconds / 60.0);
        // Whole minutes, at most 30.
        set { S.StreamReconnectWindowSeconds = System.Math.Clamp(System.Math.Round(value), 0, ReconnectMaxMinutes) * 60; Save(); }
    }
    public static string ReconnectReadout(double minutes) =>
        minutes <= 0 ? L10n.Get("Off") : L10n.Get("%@ min", minutes.ToString("0", CultureInfo.InvariantCulture));

    /// <summary>How long the image and then the sound take to die when a broadcast stops
    /// (<c>BroadcastStopFadeSeconds</c>). Rounded to a tenth of a second.</summary>
    public double StopFade
    {
        get => S.BroadcastStopFadeSeconds;
        // Rounded before clamping: 2.46 becomes 2.5, and 7 becomes 5.
        set { S.BroadcastStopFadeSeconds = System.Math.Clamp(System.Math.Round(value, 1), StopFadeMin, StopFadeMax); Save(); }
    }
    public static string StopFadeReadout(double v) => L10n.Get("%@ sec", v.ToString("0.0", CultureInfo.InvariantCulture));

    // ---- Hold for sync ----

    public bool SyncOn
    {
        get => S.StreamSyncEnabled;
        // Saved before the hub is notified, so a listener reading settings sees the new value.
        set { S.StreamSyncEnabled = value; Save(); StreamingHub.StreamSyncChanged?.Invoke(); }
    }

    /// <summary>What the hold is doing right now, during a broadcast: how far behind live
    /// the stream is held and, when known, which camera is the slowest.</summary>
    public string HoldReadout
    {
        get
        {
            var hold = StreamingHub.StreamHold?.Invoke();
            // A null hold means no broadcast is running.
            if (hold is not { } h) return null; // Not streaming: say nothing, there is nothing to say.
            // An empty camera name is treated as unknown and the shorter message is used.
            string cameraName = string.IsNullOrEmpty(h.Slowest) ? null : h.Slowest;
            if (cameraName != null)
                return L10n.Get("Now holding the stream %@ sec behind live (slowest camera: %@).",
                                h.Hold.ToString("0.00", CultureInfo.InvariantCulture), cameraName);
            return L10n.Get("Now holding the stream %@ sec behind live.",
                            h.Hold.ToString("0.00", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Rounded to a tenth, then clamped: 0.04 rounds to 0.0 and becomes 0.1.
    /// </summary>
    public double MaxHold { get => S.StreamSyncMaxHoldSeconds; set { S.StreamSyncMaxHoldSeconds = System.Math.Clamp(System.Math.Round(value, 1), HoldMin, HoldMax); Save(); } }
    public static string HoldValue(double v) => L10n.Get("%@ sec", v.ToString("0.0", CultureInfo.InvariantCulture));

    /// <summary>
    /// Snapped to 10 ms steps with halves to even: 123 becomes 120, 125 gives 12.5 and also becomes
    /// 120, and 135 becomes 140. Then it is clamped to −200…500.
    /// </summary>
    public double SoundOffsetMs { get => S.StreamSyncSoundOffsetMs; set { S.StreamSyncSoundOffsetMs = System.Math.Clamp(System.Math.Round(value / 10) * 10, SoundMin, SoundMax); Save(); StreamingHub.StreamSyncChanged?.Invoke(); } }
    /// <summary>
    /// The sign is always shown: "+120", "-40", and zero as "+0".
    /// </summary>
    public static string SoundValue(double v) => L10n.Get("%@ ms", v.ToString("+0;-0;+0", CultureInfo.InvariantCulture));

    // ---- Keep the stream alive ----

    public bool ChatOn { get => S.StreamChatSummaryEnabled; set { S.StreamChatSummaryEnabled = value; Save(); } }
    public double ChatSeconds
    {
        get => System.Math.Clamp(S.StreamChatCheckSeconds, 5, 300);
        // Multiples of 5 from 5 to 300: 2 rounds to 0 and becomes 5, and 12.5 rounds to 10.
        set { S.StreamChatCheckSeconds = System.Math.Clamp(System.Math.Round(value / 5) * 5, 5, 300); Save(); }
    }
    public static string ChatReadout(double v) => L10n.Get("%@ sec", v.ToString("0", CultureInfo.InvariantCulture));
    public string ChatCaption => L10n.Get("Each read uses YouTube API quota, which also schedules and starts broadcasts. Never faster than YouTube asks.");

    // ---- SnapSplash ----

    public string SnapSplashToken
    {
        // The token lives in the secret store rather than AppSettings, so Save never writes it. A
        // missing entry reads as empty.
        get => _studio.Secrets.Get("com.lumenaproductions.pelvalia.snapsplash/connection-token") ?? "";
        set
        {
            // A blank or whitespace-only value deletes the stored entry. Anything else is trimmed
            // before it is stored.
            if (string.IsNullOrWhiteSpace(value)) _studio.Secrets.Remove("com.lumenaproductions.pelvalia.snapsplash/connection-token");
            else _studio.Secrets.Set("com.lumenaproductions.pelvalia.snapsplash/connection-token", value.Trim());
        }
    }

    /// <summary>
    /// These persist through StreamingPreferences, so they raise Changed without calling
    /// SettingsChanged.
    /// </summary>
    public bool AnnounceMembers { get => _prefs.AnnounceMembers; set { _prefs.AnnounceMembers = value; Changed?.Invoke(); } }
    public bool AnnounceEmail { get => _prefs.AnnounceEmail; set { _prefs.AnnounceEmail = value; Changed?.Invoke(); } }
    public bool AnnounceSms { get => _prefs.AnnounceSms; set { _prefs.AnnounceSms = value; Changed?.Invoke(); } }
    public string AnnouncementTitle { get => _prefs.AnnouncementTitle; set => _prefs.AnnouncementTitle = value; }
    public string AnnouncementMessage { get => _prefs.AnnouncementMessage; set => _prefs.AnnouncementMessage = value; }

    public bool IsTestingSplash { get; private set; }
    public string SplashStatus { get; private set; }
    /// <summary>
    /// A connection counts only when the status text starts with "Connected", compared ordinally.
    /// </summary>
    public bool SplashConnected => SplashStatus?.StartsWith("Connected", System.StringComparison.Ordinal) ?? false;
    public bool CanTestSplash => StreamingHub.SnapSplash is not null && !IsTestingSplash;

    /// <summary>Tests the saved connection token and shows the result.</summary>
    public async System.Threading.Tasks.Task TestSnapSplashAsync(
        System.Threading.CancellationToken ct = default)
    {
        var test = StreamingHub.SnapSplash; if (test is null) return;
        IsTestingSplash = true; Changed?.Invoke();
        // An exception from TestAsync, cancellation included, reaches the caller with SplashStatus
        // unchanged. The finally still clears IsTestingSplash.
        try { SplashStatus = await test.TestAsync(SnapSplashToken, ct); }
        finally { IsTestingSplash = false; Changed?.Invoke(); }
    }

    public string Footer => L10n.Get("Supports Facebook, YouTube, Twitch, Vimeo, and church platforms");

    /// <summary>The picker's contents, in plain-English order.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<StreamSize> Sizes =
        [StreamSize.Low, StreamSize.Medium, StreamSize.High];
    public static readonly System.Collections.Generic.IReadOnlyList<StreamFrameRate> FrameRates =
        [StreamFrameRate.Fps25, StreamFrameRate.Fps30];
    public static readonly System.Collections.Generic.IReadOnlyList<StreamAudioQuality> AudioQualities =
        [StreamAudioQuality.Standard, StreamAudioQuality.High];
}
