namespace PelvaLia.Core.Streaming;

using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Platform;

/// <summary>
/// Everything the broadcast button does -- the start sequence, the stop
/// sequence, pause and resume -- with the buttons themselves out of it.
/// Nothing else writes IsBroadcasting or IsPaused.
/// </summary>
public sealed class BroadcastCoordinator
{
    private readonly BroadcastService _broadcast;
    private readonly StreamingService _streaming;
    private readonly Func<AppSettings> _settings;
    private readonly Func<List<StreamingDestination>> _destinations;
    private readonly IBroadcastHost _host;
    private readonly IClock _clock;
    private readonly SnapSplashClient? _splash;
    private readonly Func<string?> _splashToken;
    private readonly StreamingPreferences? _prefs;
    private readonly Action<IReadOnlyList<StreamingDestination>>? _persist;
    private readonly ILog _log;

    /// <summary>
    /// Held as an int so Interlocked can swap it: 0 is idle, 1 means a start is running.
    /// </summary>
    private int _starting;
    /// <summary>
    /// Captured on Pause and read back on Resume to pick the camera to cut to.
    /// </summary>
    private Guid? _pausedCamera;

    /// <summary>The details the OAuth destinations publish under.</summary>
    public BroadcastDetails Details { get; set; } = new("", "", null);

    /// <summary>
    /// Replaced with a new set rather than cleared, so a set a reader already holds never changes
    /// under it.
    /// </summary>
    public IReadOnlySet<Guid> VerifiedLiveIds { get; private set; } = new HashSet<Guid>();
    public IReadOnlyList<BroadcastLink> Links { get; private set; } = Array.Empty<BroadcastLink>();

    private readonly List<VenueBitrateSample> _samples = new();

    public BroadcastCoordinator(
        BroadcastService broadcast,
        StreamingService streaming,
        Func<AppSettings> settings,
        Func<List<StreamingDestination>> destinations,
        IBroadcastHost host,
        IClock? clock = null,
        SnapSplashClient? splash = null,
        Func<string?>? splashToken = null,
        StreamingPreferences? prefs = null,
        Action<IReadOnlyList<StreamingDestination>>? persist = null,
        ILog? log = null)
    {
        _broadcast = broadcast;
        _streaming = streaming;
        _settings = settings;
        _destinations = destinations;
        _host = host;
        _clock = clock ?? SystemClock.Instance;
        _splash = splash;
        // Without a token provider the token is always null, so announcements are skipped.
        _splashToken = splashToken ?? (() => null);
        _prefs = prefs;
        _persist = persist;
        _log = log ?? NullLog.Instance;
    }

    /// <summary>True while a start is in flight.</summary>
    public bool IsStarting => Volatile.Read(ref _starting) != 0;

    public bool IsBroadcasting { get; private set; }
    public bool IsPaused { get; private set; }

    /// <summary>Why the last attempt refused. Set and cleared here.</summary>
    public string? StartError { get; private set; }

    /// <summary>What the announcement service last answered.</summary>
    public string? SplashStatus { get; private set; }

    /// <summary>
    /// Reads 0 outside a broadcast whatever the service reports. Dropped frames are not gated the
    /// same way.
    /// </summary>
    public double CurrentBitrateKbps => IsBroadcasting ? _broadcast.CurrentBitrateKbps : 0;
    public long DroppedFrames => _broadcast.DroppedFrames;

    /// <summary>
    /// Samples taken since construction, for persistence. Plain data out for the
    /// settings store, so the coordinator never writes through the loaded settings.
    /// </summary>
    public IReadOnlyList<VenueBitrateSample> NewSamples => _samples;

    /// <summary>
    /// Broadcast state changed, possibly on a background thread. The host owner
    /// marshals to its own dispatcher.
    /// </summary>
    public event Action? Changed;

    public void PublishLinks(IReadOnlyList<BroadcastLink> links)
    {
        Links = links;
        Changed?.Invoke();
    }

    /// <summary>
    /// Adaptive bitrate steps. Forwards the broadcast service's event rather than
    /// re-raising it, so the coordinator cannot drift from what the encoder did.
    /// </summary>
    public event Action<AdaptiveBitrateEvent>? AdaptiveEvent
    {
        // Handlers attach straight to the service, so they must be removed through this event or
        // they stay attached there.
        add => _broadcast.Adaptive += value;
        remove => _broadcast.Adaptive -= value;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second call while a start is running returns at once, with no error and no Changed.
        if (Interlocked.Exchange(ref _starting, 1) != 0) return;
        StartError = null;
        // Clear the last session's results before any check, so a refused start shows no stale
        // links.
        VerifiedLiveIds = new HashSet<Guid>();
        Links = Array.Empty<BroadcastLink>();
        Changed?.Invoke();

        // Cancellation escapes to the caller. Every other failure becomes StartError and is
        // logged, and the finally still clears the flag.
        try
        {
            var dests = _destinations();

            // This refusal happens before any network call.
            var guard = BroadcastFlow.DualProgramGuard(dests, _host.VerticalSceneLive);
            if (guard is not null)
            {
                StartError = guard;
                return;
            }

            // Get the selected OAuth destinations ready before going live.
            try
            {
                // Only API and HTTP errors are worded here. Anything else reaches the outer catch,
                // which also logs it.
                await _streaming.PrepareOAuthDestinationsForStartAsync(dests, Details, ct);
            }
            catch (Exception ex) when (ex is StreamingApiException or HttpRequestException)
            {
                StartError = "Streaming failed to start: " + ex.Message;
                return;
            }

            // Persist before handing the live stream to every selected service.
            _persist?.Invoke(dests);

            // Both checks are needed: a true result with the service in any other state is still
            // treated as not connected.
            if (!await _broadcast.StartAsync(BroadcastConfigFactory.From(_settings(), null), dests)
                || _broadcast.State != BroadcastState.Broadcasting)
            {
                StartError = BroadcastFlow.NotConnectedReason(dests, _broadcast.DestinationErrors);
                return;
            }

            var result = await _streaming.TransitionOAuthBroadcastsToLiveAsync(dests, ct);
            // The feed is already running at this point. The stop tears it down and completes the
            // OAuth broadcasts, even though IsBroadcasting was never set.
            if (result.Error is not null)
            {
                StartError = "A destination accepted the video feed but could not confirm viewer availability: "
                             + result.Error;
                await StopCoreAsync(complete: true, ct);
                return;
            }
            VerifiedLiveIds = result.VerifiedIds;
            Links = result.Links;

            // Set only after the destinations confirmed live, then the going-live announcement
            // goes out.
            IsBroadcasting = true;
            await AnnounceAsync(dests, live: true, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StartError = "Streaming failed to start: " + ex.Message;
            _log.Error("Broadcast", StartError, ex);
        }
        finally
        {
            // Reset before Changed, so listeners see IsStarting false.
            Volatile.Write(ref _starting, 0);
            Changed?.Invoke();
        }
    }

    public Task StopAsync(CancellationToken ct = default) => StopCoreAsync(complete: true, ct);

    private async Task StopCoreAsync(bool complete, CancellationToken ct)
    {
        var dests = _destinations();
        // With complete false only the local broadcast stops, and announcement and OAuth
        // completion are skipped.
        if (complete)
        {
            await AnnounceAsync(dests, false, ct);
            await _streaming.TransitionOAuthBroadcastsToCompleteAsync(dests, ct);
        }
        // Taken before Stop, against the size in settings at stop time. A null sample adds nothing
        // to the venue history.
        var sample = _broadcast.MeasurementSample(_settings().StreamSize);
        _broadcast.Stop();
        if (sample is not null) _samples.Add(sample);
        IsBroadcasting = false;
        // Stopping also clears a pause, so no later Resume acts on a finished broadcast.
        IsPaused = false;
        VerifiedLiveIds = new HashSet<Guid>();
        Changed?.Invoke();
    }

    public async Task StopWithFadeAsync(CancellationToken ct = default)
    {
        var s = _settings();
        // The token only reaches the stop step. Mute, fade, wait, reset and unmute run through the
        // host.
        await BroadcastFlow.StopWithFadeAsync(
            s.BroadcastStopFadeSeconds, s.StreamFrameRate.Fps(),
            () => _host.SetBroadcastMuted(true),
            seconds => _host.StartFadeToBlack(seconds),
            delay => _host.Wait(delay),
            () => StopCoreAsync(complete: true, ct),
            () => _host.ResetFade(),
            () => _host.SetBroadcastMuted(false));
    }

    // ── Pause / Resume ──────────────────────────────────

    /// <summary>
    /// Remembers the program camera, mutes the broadcast and shows the host's
    /// fallback screen. Which screen is the host's decision.
    /// </summary>
    public void Pause()
    {
        // Ignored when not live or already paused, so a repeated Pause cannot overwrite the
        // remembered camera.
        if (!IsBroadcasting || IsPaused) return;
        _pausedCamera = _host.CurrentProgramCamera;
        _host.SetBroadcastMuted(true);
        _host.ShowFallbackScreen(live: true);
        IsPaused = true;
        Changed?.Invoke();
    }

    public void Resume()
    {
        if (!IsPaused) return;
        _host.SetBroadcastMuted(false);
        // When no target comes back, the broadcast is unmuted but no cut is made.
        var target = BroadcastFlow.ResumeProgramTarget(_pausedCamera, _host.Cameras);
        if (target is { } camera)
        {
            _host.CutToCamera(camera);
        }
        IsPaused = false;
        Changed?.Invoke();
    }

    // ── YouTube broadcast announcer ─────────────────────

    /// <summary>
    /// Announces going live or ending through the announcement service, for the
    /// first enabled YouTube destination that has a broadcast id. Does nothing
    /// without the client, the preferences or a token. SplashStatus holds what
    /// the server answered.
    /// </summary>
    private async Task AnnounceAsync(IEnumerable<StreamingDestination> dests, bool live, CancellationToken ct)
    {
        // Any missing piece exits quietly, and SplashStatus keeps whatever the last call answered.
        if (_splash is null || _prefs is null || string.IsNullOrWhiteSpace(_splashToken())) return;

        // Only the first enabled YouTube destination with a broadcast id is announced, and any
        // others are not.
        var youtube = dests.FirstOrDefault(d => d.IsEnabled && d.Platform == StreamingPlatform.YouTube
                                                && !string.IsNullOrEmpty(d.YouTubeBroadcastId));
        if (youtube is null) return;

        SplashStatus = await _splash.AnnounceAsync(
            _splashToken()!, live, youtube.YouTubeBroadcastId!,
            _prefs.AnnouncementTitle, _prefs.AnnouncementMessage,
            _prefs.AnnounceMembers, _prefs.AnnounceEmail, _prefs.AnnounceSms, ct);
    }
}
