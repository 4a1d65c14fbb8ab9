using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Streaming;

/// <summary>
/// Talks to stream platforms on behalf of a destination. Owns a small cache of connection-test outcomes and a
/// re-entrancy guard so a "select" that fires many times doesn't stack probes.
/// </summary>
public sealed class StreamingService
{
    private readonly ApiClient _api;
    private readonly YouTubeLiveApi _yt;
    private readonly FacebookLiveApi _fb;
    private readonly TwitchVimeoApi _other;
    private readonly OAuthTokenClient _tokens;
    private readonly OAuthCredentials _creds;
    private readonly StreamingTimings _t;
    private readonly IClock _clock;
    private readonly ILog _log;
    private readonly Func<IRtmpTransport> _transport;

    public StreamingService(HttpClient http, OAuthCredentials creds, StreamingTimings? timings = null,
        IClock? clock = null, ILog? log = null, Func<IRtmpTransport>? transport = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = new ApiClient(http);
        _yt = new YouTubeLiveApi(_api, delay);
        _fb = new FacebookLiveApi(_api, delay);
        _other = new TwitchVimeoApi(_api);
        _tokens = new OAuthTokenClient(_api);
        _creds = creds;
        _t = timings ?? new StreamingTimings();
        _clock = clock ?? SystemClock.Instance;
        _log = log ?? NullLog.Instance;
        // The default factory makes a new TCP transport for each call.
        _transport = transport ?? (() => new TcpRtmpTransport());
    }

    public YouTubeLiveApi YouTube => _yt;
    public FacebookLiveApi Facebook => _fb;
    /// <summary>
    /// This is the live dictionary, not a copy, so readers see outcomes recorded after they
    /// obtained it.
    /// </summary>
    public IReadOnlyDictionary<Guid, ConnectionTestOutcome> LastTestOutcomes => _tests;

    // MARK: - OAuth

    /// <summary>
    /// Refreshes a YouTube destination's access token if it is missing or near expiry. No-op when the access
    /// token is still good — callers can invoke this speculatively before any RTMP work.
    /// </summary>
    public async Task EnsureYouTubeTokenAsync(StreamingDestination d, bool force, CancellationToken ct = default)
    {
        // Returns early only when no refresh is due and an access token is present. An empty token
        // always triggers a refresh, even well before expiry.
        if (!OAuthTokenClient.ShouldRefresh(d.TokenExpiry, _clock.UtcNow, _t.TokenRefreshMargin, force) &&
            !string.IsNullOrEmpty(d.AccessToken)) return;
        await _tokens.RefreshYouTubeAsync(d, OAuthConfig.For(StreamingPlatform.YouTube, _creds), _clock.UtcNow, ct);
    }

    /// <summary>
    /// Runs the sign-in handshake for a platform and leaves <paramref name="d"/> holding the resulting tokens and
    /// account identity.
    ///
    /// YouTube opens a throwaway loopback server on 127.0.0.1 to receive the code; other platforms return over
    /// the <c>pelvalia:</c> protocol. Everything downstream is identical.
    /// </summary>
    /// <param name="browser">Opens the authorization page.</param>
    /// <param name="activations">The <c>pelvalia:</c> protocol, for platforms that return over it. May be
    /// <c>null</c> for YouTube, which never uses it.</param>
    /// <param name="switchAccount">Asks Google for the account chooser so a second channel can be added.</param>
    public async Task SignInAsync(StreamingDestination d, IBrowserLauncher browser,
        IProtocolActivations? activations, bool switchAccount, CancellationToken ct = default)
    {
        var cfg = OAuthConfig.For(d.Platform, _creds);
        if (!cfg.IsConfigured)
            throw new StreamingApiException(OAuthConfig.NotConfiguredMessage(d.Platform), 0);

        var redirect = cfg.RedirectUri;
        string? verifier = null;
        string? code;

        if (d.Platform == StreamingPlatform.YouTube)
        {
            // A PKCE verifier is made only for YouTube. Other platforms pass a null verifier to
            // the exchange.
            verifier = Pkce.NewVerifier();
            LoopbackOAuthListener listener;
            // A listener that cannot start is reported as a sign-in error instead of a raw socket
            // exception.
            try { listener = new LoopbackOAuthListener(); }
            catch (Exception)
            { throw new StreamingApiException("Could not start the local sign-in listener on 127.0.0.1.", 0); }
            // The listener is disposed once the code arrives, or on error or cancellation.
            using (listener)
            {
                // The listener chooses its own redirect URI. That same value must be sent again in
                // the code exchange at the end, which is why it replaces the configured one.
                redirect = listener.RedirectUri;
                await browser.OpenAsync(OAuthUrls.Authorization(d.Platform, cfg, redirect, d.Id, _creds,
                    Pkce.Challenge(verifier!), switchAccount));
                var cb = await listener.WaitAsync(d.Platform, d.Id, ct);
                if (cb.Code is null) throw new StreamingApiException(cb.Error ?? "Sign-in failed.", 0);
                code = cb.Code;
            }
        }
        else
        {
            // Non-YouTube platforms return through the protocol handler, so without it the
            // handshake cannot finish.
            if (activations is null)
                throw new StreamingApiException("Sign-in needs the pelvalia: protocol to be registered.", 0);
            await browser.OpenAsync(OAuthUrls.Authorization(d.Platform, cfg, redirect, d.Id, _creds, null, false));
            var activation = await activations.WaitForAsync("pelvalia", ct);
            var cb = OAuthUrls.ParseCallback(d.Platform, activation, d.Id);
            if (cb.Code is null) throw new StreamingApiException(cb.Error ?? "Sign-in failed.", 0);
            code = cb.Code;
        }

        var tok = await _tokens.ExchangeAsync(d.Platform, cfg, code!, redirect, verifier, ct);
        d.AccessToken = tok.AccessToken;
        d.RefreshToken = StreamingDestination.RetainedRefreshToken(tok.RefreshToken, d.RefreshToken);
        // Expiry changes only when the response includes a lifetime. For example, ExpiresIn 3600
        // received at 10:00 UTC gives 11:00 UTC.
        if (tok.ExpiresIn is { } exp) d.TokenExpiry = _clock.UtcNow.AddSeconds(exp);

        // The destination's own name is used as the initial broadcast title.
        await FetchStreamSettingsAsync(d, d.Name, ct);
    }

    // MARK: - Stream settings

    /// <summary>
    /// Pulls the stream key / RTMP URL / server URL for <paramref name="d"/> from its platform and writes them
    /// into the destination.
    /// </summary>
    public async Task FetchStreamSettingsAsync(StreamingDestination d, string title, CancellationToken ct = default)
    {
        // Platforms without a case leave the destination unchanged.
        switch (d.Platform)
        {
            case StreamingPlatform.YouTube:
                var (channelTitle, channelId) = await _yt.GetChannelAsync(d.AccessToken, ct);
                d.AccountName = channelTitle;
                d.AccountId = channelId;
                // Stream, then broadcast, then bind. The destination is written only after the
                // bind succeeds, so a failure part-way leaves the previous key and URL in place.
                var s = await _yt.CreateStreamAsync(d.AccessToken, title, ct);
                var broadcastId = await _yt.CreateBroadcastAsync(d.AccessToken, title, "",
                    YouTubeLiveApi.GoLiveStart(_clock.UtcNow, _t.YouTubeStartOffset),
                    d.Visibility == BroadcastVisibility.Public, startNow: true, ct);
                await _yt.BindAsync(d.AccessToken, broadcastId, s.StreamId, ct);
                d.StreamKey = s.StreamKey;
                d.RtmpUrl = s.RtmpUrl;
                d.YouTubeBroadcastId = broadcastId;
                d.YouTubeStreamId = s.StreamId;
                d.YouTubeUsesOAuth = true;
                break;
            case StreamingPlatform.Facebook:
                // The token just granted was the identity step and is not what Live Video calls are made with. Ask
                // for the Pages it manages and create the video against the first Page's own token.
                var pages = await _fb.PagesAsync(d.AccessToken, ct);
                // Throws before any destination field changes, so the user token stays in
                // AccessToken.
                if (pages.Count == 0)
                    throw new StreamingApiException("No Facebook Page with live-publishing access was returned. " +
                        "Grant pages_show_list and Page content permissions, then reconnect.", 0);
                // The user token is kept before AccessToken is replaced with the Page token. Later
                // Page lookups rely on it.
                d.FacebookUserAccessToken = d.AccessToken;
                // This fills the cache that SelectFacebookPageAsync reads from.
                _facebookPages[d.Id] = pages;
                var chosen = pages[0];
                d.AccountId = chosen.Id;
                d.AccountName = chosen.Name;
                d.AccessToken = chosen.AccessToken;
                await CreateFacebookLiveVideoAsync(d, chosen, title, "", ct);
                break;
            case StreamingPlatform.Twitch:
                var (login, streamKey) = await _other.TwitchAsync(d.AccessToken, _creds.TwitchClientId, ct);
                d.AccountName = login;
                d.StreamKey = streamKey;
                d.RtmpUrl = StreamingPlatforms.DefaultRtmpUrl(StreamingPlatform.Twitch);
                break;
            case StreamingPlatform.Vimeo:
                var (name, key, url) = await _other.VimeoAsync(d.AccessToken, title, ct);
                d.AccountName = name;
                d.StreamKey = key;
                d.RtmpUrl = url;
                break;
        }
    }

    private async Task CreateFacebookLiveVideoAsync(StreamingDestination d, FacebookPage page, string title,
        string description, CancellationToken ct)
    {
        var live = await _fb.CreateLiveVideoAsync(page, title, description,
            d.Visibility == BroadcastVisibility.Public, ct);
        // These fields are written only after the Live Video exists. A failed create leaves the
        // old key and URL.
        d.FacebookLiveVideoId = live.Id;
        d.StreamKey = live.StreamKey;
        d.RtmpUrl = live.RtmpUrl;
        d.AccessToken = page.AccessToken;
    }

    /// <summary>
    /// Page discovery needs the user's token; once a Page is selected, Live Video calls must authenticate with
    /// that Page's own token. Doing this immediately before starting keeps refreshes local and inexpensive.
    /// </summary>
    public async Task PrepareOAuthDestinationsForStartAsync(IEnumerable<StreamingDestination> all,
        BroadcastDetails details, CancellationToken ct = default)
    {
        foreach (var d in all)
        {
            // Disabled destinations are not refreshed and keep whatever broadcast they last had.
            if (!d.IsEnabled) continue;
            if (d.Platform == StreamingPlatform.YouTube && d.UsesYouTubeOAuth && !string.IsNullOrEmpty(d.AccessToken))
            {
                // The refresh is forced so the token cannot expire between preparation and
                // go-live.
                await EnsureYouTubeTokenAsync(d, true, ct);
                var title = string.IsNullOrWhiteSpace(details.Title) ? "PelvaLia Broadcast" : details.Title;
                // Reuse needs both ids and a lifecycle judged reusable. A failed lifecycle lookup
                // reaches IsReusable as null.
                var reusable = !string.IsNullOrEmpty(d.YouTubeBroadcastId) &&
                               !string.IsNullOrEmpty(d.YouTubeStreamId) &&
                               YouTubeLiveApi.IsReusable(await SafeLifecycle(d, ct));
                if (reusable)
                {
                    // A failed retitle is only logged. The reused broadcast still goes live under
                    // its previous title.
                    try
                    {
                        await _yt.UpdateBroadcastAsync(d.AccessToken, d.YouTubeBroadcastId!, title, details.Description, ct);
                    }
                    catch (StreamingApiException ex)
                    {
                        _log.Warn("Streaming", "Could not update the reused broadcast: " + ex.Message);
                    }
                }
                else
                {
                    var stream = await _yt.CreateStreamAsync(d.AccessToken, title, ct);
                    var broadcastId = await _yt.CreateBroadcastAsync(d.AccessToken, title, details.Description,
                        YouTubeLiveApi.GoLiveStart(_clock.UtcNow, _t.YouTubeStartOffset),
                        d.Visibility == BroadcastVisibility.Public, startNow: true, ct);
                    await _yt.BindAsync(d.AccessToken, broadcastId, stream.StreamId, ct);
                    d.StreamKey = stream.StreamKey;
                    d.RtmpUrl = stream.RtmpUrl;
                    d.YouTubeBroadcastId = broadcastId;
                    d.YouTubeStreamId = stream.StreamId;
                }
                // The retry delay grows linearly with the attempt number. For example, a 2 s step
                // gives 6 s on the third attempt.
                if (details.ThumbnailJpeg is { } thumb)
                    await _yt.UploadThumbnailAsync(d.AccessToken, d.YouTubeBroadcastId!, thumb,
                        _t.ThumbnailAttempts, a => _t.ThumbnailRetryStep * a, ct);
            }
            else if (d.Platform == StreamingPlatform.Facebook && !string.IsNullOrEmpty(d.FacebookUserAccessToken))
            {
                // The Page is looked up again by AccountId with the user token. A Page that has
                // since disappeared stops preparation for all later destinations too.
                var page = (await _fb.PagesAsync(d.FacebookUserAccessToken, ct)).FirstOrDefault(p => p.Id == d.AccountId)
                           ?? throw new StreamingApiException("The selected Facebook Page is no longer available.", 0);
                await CreateFacebookLiveVideoAsync(d, page, details.Title, details.Description, ct);
            }
        }
    }

    private async Task<string?> SafeLifecycle(StreamingDestination d, CancellationToken ct)
    {
        try { return await _yt.BroadcastLifecycleAsync(d.AccessToken!, d.YouTubeBroadcastId!, ct); }
        catch (StreamingApiException) { return null; }
    }

    /// <summary>Moves prepared YouTube destinations to testing/live after their RTMP clients connect.</summary>
    public async Task<GoLiveResult> TransitionOAuthBroadcastsToLiveAsync(IEnumerable<StreamingDestination> all,
        CancellationToken ct = default)
    {
        var verified = new HashSet<Guid>();
        var links = new List<BroadcastLink>();
        // Holds only the last failure message. Earlier ones are overwritten.
        string? error = null;
        foreach (var d in all.Where(d => d.IsEnabled))
        {
            if (d.Platform == StreamingPlatform.YouTube && !string.IsNullOrEmpty(d.AccessToken) &&
                !string.IsNullOrEmpty(d.YouTubeBroadcastId) && !string.IsNullOrEmpty(d.YouTubeStreamId))
            {
                // The refresh is not forced here, because PrepareOAuthDestinationsForStartAsync
                // already forced one.
                await EnsureYouTubeTokenAsync(d, false, ct);
                var why = await _yt.VerifyLiveAsync(d.AccessToken, d.YouTubeStreamId, d.YouTubeBroadcastId,
                    _t.GoLivePollAttempts, _t.GoLivePollInterval, ct);
                if (why is null)
                {
                    verified.Add(d.Id);
                    links.Add(new BroadcastLink(d.Id, d.Name, d.Platform,
                        YouTubeLiveApi.WatchUrl(d.YouTubeBroadcastId!)));
                }
                else error = why;
            }
            else if (d.Platform == StreamingPlatform.Facebook && !string.IsNullOrEmpty(d.AccessToken) &&
                     !string.IsNullOrEmpty(d.FacebookLiveVideoId))
            {
                var (permalink, why) = await _fb.GoLiveAsync(d.AccessToken, d.FacebookLiveVideoId,
                    _t.GoLivePollAttempts, _t.GoLivePollInterval, ct);
                if (why is null)
                {
                    verified.Add(d.Id);
                    // A Facebook video counts as verified even without a permalink. It just gets
                    // no watch link.
                    if (!string.IsNullOrEmpty(permalink))
                        links.Add(new BroadcastLink(d.Id, d.Name, d.Platform, permalink));
                }
                else error = why;
            }
        }
        return new GoLiveResult(verified, links, error);
    }

    /// <summary>Completes YouTube broadcasts and ends Facebook live videos.</summary>
    public async Task TransitionOAuthBroadcastsToCompleteAsync(IEnumerable<StreamingDestination> all,
        CancellationToken ct = default)
    {
        foreach (var d in all)
        {
            // Each destination is handled separately so one failure does not stop the others from
            // ending. Only API errors are caught. This loop also covers disabled destinations.
            try
            {
                if (d.Platform == StreamingPlatform.YouTube && !string.IsNullOrEmpty(d.AccessToken) &&
                    !string.IsNullOrEmpty(d.YouTubeBroadcastId))
                {
                    await EnsureYouTubeTokenAsync(d, false, ct);
                    await _yt.CompleteAsync(d.AccessToken, d.YouTubeBroadcastId, ct);
                }
                else if (d.Platform == StreamingPlatform.Facebook && !string.IsNullOrEmpty(d.AccessToken) &&
                         !string.IsNullOrEmpty(d.FacebookLiveVideoId))
                {
                    await _fb.EndAsync(d.AccessToken, d.FacebookLiveVideoId, ct);
                }
            }
            catch (StreamingApiException ex)
            {
                _log.Warn("Streaming", $"Could not complete {d.Name}: {ex.Message}");
            }
        }
    }

    // MARK: - Connection test

    private readonly Dictionary<Guid, ConnectionTestOutcome> _tests = new();
    /// <summary>
    /// Time of the last pass that got past the throttle. It is null until the first one.
    /// </summary>
    private DateTime? _lastProbe;
    /// <summary>
    /// 0 when idle, 1 while a probe pass holds the guard.
    /// </summary>
    private int _probing;

    /// <summary>
    /// Verifies an RTMP destination by running the RTMP connect handshake against its configured server.
    ///
    /// This is <b>not</b> a TCP available-check: only the handshake proves the server will accept a session on
    /// this path. No frame is published.
    /// </summary>
    public async Task<ConnectionTestOutcome> TestConnectionAsync(StreamingDestination d, CancellationToken ct = default)
    {
        // Every handled result goes through here and replaces the previous outcome for this
        // destination id. Exceptions other than RtmpException and network errors (a refused or dropped
        // connection), such as cancellation, propagate and leave the previous outcome in place.
        ConnectionTestOutcome Record(bool ok, string msg)
        {
            var o = new ConnectionTestOutcome(ok, msg, _clock.UtcNow);
            _tests[d.Id] = o;
            return o;
        }

        if (!d.IsConnected) return Record(false, "Destination isn't configured yet.");
        var url = RtmpUrl.TryParse(d.RtmpUrl);
        if (url is null) return Record(false, "Invalid RTMP URL — check the server address.");

        // Each test gets a fresh transport from the factory. The client is disposed whatever the
        // result.
        var client = new RtmpClient(_transport(), null, _log);
        try
        {
            await client.ConnectAsync(url, ct);
            return Record(true, $"RTMP destination accepted ({url.Host}, port {url.Port}, path {url.Path}).");
        }
        catch (Exception ex) when (ex is RtmpException or System.Net.Sockets.SocketException or IOException)
        {
            return Record(false, $"Could not connect to RTMP destination {url.Host}:{url.Port}{url.Path}. {ex.Message}");
        }
        finally
        {
            await client.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs <see cref="TestConnectionAsync"/> over every enabled destination. Guarded so overlapping callers
    /// collapse to one pass.
    /// </summary>
    public async Task ProbeEnabledDestinationsAsync(IEnumerable<StreamingDestination> all, bool force,
        CancellationToken ct = default)
    {
        // Only one pass runs at a time. A caller that finds the flag already set returns at once,
        // even with force, and does not wait for the running pass or get its results.
        if (Interlocked.Exchange(ref _probing, 1) != 0) return;
        try
        {
            // The throttle is checked only after the guard is taken, and force skips it. For
            // example, with a 30 s ProbeThrottle and a previous pass at 12:00:00, a non-forced
            // call at 12:00:20 does nothing.
            if (!force && _lastProbe is { } last && _clock.UtcNow - last < _t.ProbeThrottle) return;
            // Stamped before any test runs, so a pass that fails or is cancelled still counts
            // toward the throttle.
            _lastProbe = _clock.UtcNow;

            // Destinations without a URL or key are not tested, and any earlier outcome for them
            // stays in the cache. ToArray takes a snapshot before the first await.
            var enabled = all.Where(x => x.IsEnabled && x.RtmpUrl.Length > 0 && x.StreamKey.Length > 0)
                .ToArray();
            // Tests run one after another, so a slow server delays the rest of the pass.
            foreach (var d in enabled) await TestConnectionAsync(d, ct);
        }
        finally
        {
            // Cleared in finally so that a cancelled or throwing pass still releases the guard.
            // Otherwise every later probe would return early.
            Volatile.Write(ref _probing, 0);
        }
    }

    // MARK: - Facebook Pages

    private readonly Dictionary<Guid, IReadOnlyList<FacebookPage>> _facebookPages = new();

    /// <summary>The Pages already discovered for <paramref name="destinationId"/> (empty until fetched).</summary>
    public IReadOnlyList<FacebookPage> CachedFacebookPages(Guid destinationId) =>
        _facebookPages.TryGetValue(destinationId, out var p) ? p : Array.Empty<FacebookPage>();

    /// <summary>
    /// Fetches the Pages the destination's user token can manage. Reuses the user token stored at sign-in; fails
    /// clearly when it is gone so the UI can ask the user to connect again.
    /// </summary>
    public async Task<IReadOnlyList<FacebookPage>> RefreshFacebookPagesAsync(StreamingDestination d,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(d.FacebookUserAccessToken))
            throw new StreamingApiException("Connect a Facebook account first.", 0);
        var pages = await _fb.PagesAsync(d.FacebookUserAccessToken, ct);
        _facebookPages[d.Id] = pages;
        return pages;
    }

    /// <summary>
    /// Select the Facebook Page that will own the Live Video. Publishing normally happens immediately after
    /// selection, so the chosen Page's own token is then used to create the RTMP-backed Live Video.
    /// </summary>
    public async Task SelectFacebookPageAsync(StreamingDestination d, string pageId, BroadcastDetails details,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(d.FacebookUserAccessToken))
            throw new StreamingApiException("Connect a Facebook account first.", 0);
        // An existing cache entry is used even if it is stale. The platform is asked only when no
        // entry exists.
        var pages = _facebookPages.TryGetValue(d.Id, out var cached) ? cached
            : await RefreshFacebookPagesAsync(d, ct);
        var page = pages.FirstOrDefault(p => p.Id == pageId)
                   ?? throw new StreamingApiException("The selected Facebook Page is no longer available.", 0);
        var title = string.IsNullOrWhiteSpace(details.Title) ? "PelvaLia Broadcast" : details.Title;
        await CreateFacebookLiveVideoAsync(d, page, title, details.Description, ct);
        // Account fields change only after the Live Video is created, so a failure keeps the
        // previous Page selection.
        d.AccountId = page.Id;
        d.AccountName = page.Name;
    }

    /// <summary>Drops cached pages for a removed destination so the cache can't grow without bound.</summary>
    public void ForgetFacebookPages(Guid destinationId)
    {
        // Removing an id that is not present does nothing.
        _facebookPages.Remove(destinationId);
    }

    // MARK: - Scheduled streams

    private static bool IsYouTubeOAuth(StreamingDestination d) =>
        d.IsEnabled && d.Platform == StreamingPlatform.YouTube && d.UsesYouTubeOAuth &&
        !string.IsNullOrEmpty(d.AccessToken);

    /// <summary>
    /// Creates a broadcast that starts FROM YouTube's schedule instead of going live the instant PelvaLia connects.
    /// Each signed-in YouTube destination gets a fresh stream bound to a broadcast at <paramref name="startUtc"/>,
    /// and its watch link is returned for sharing.
    /// </summary>
    public async Task<ScheduleOutcome> ScheduleAsync(IEnumerable<StreamingDestination> all, BroadcastDetails details,
        DateTime startUtc, CancellationToken ct = default)
    {
        // ToUniversalTime treats an Unspecified kind as local time before the comparison.
        if (startUtc.ToUniversalTime() <= _clock.UtcNow)
            throw new StreamingApiException("Choose a start time in the future.", 0);
        // Only enabled, signed-in YouTube destinations qualify.
        var destinations = all.Where(IsYouTubeOAuth).ToArray();
        if (destinations.Length == 0)
            throw new StreamingApiException("Scheduling needs a YouTube destination that PelvaLia signed in to. " +
                "A pasted stream key has no broadcast to create.", 0);

        var title = string.IsNullOrWhiteSpace(details.Title) ? "PelvaLia Broadcast" : details.Title;
        var links = new List<BroadcastLink>();
        foreach (var d in destinations)
        {
            // The refresh is forced so every destination creates its broadcast with a fresh token.
            await EnsureYouTubeTokenAsync(d, true, ct);
            var stream = await _yt.CreateStreamAsync(d.AccessToken!, title, ct);
            var broadcast = await _yt.CreateBroadcastAsync(d.AccessToken!, title, details.Description, startUtc,
                d.Visibility == BroadcastVisibility.Public, startNow: false, ct);
            await _yt.BindAsync(d.AccessToken!, broadcast, stream.StreamId, ct);
            // The destination is updated only after the bind succeeds.
            d.StreamKey = stream.StreamKey;
            d.RtmpUrl = stream.RtmpUrl;
            d.YouTubeBroadcastId = broadcast;
            d.YouTubeStreamId = stream.StreamId;
            if (details.ThumbnailJpeg is { } thumb)
                await _yt.UploadThumbnailAsync(d.AccessToken!, broadcast, thumb,
                    _t.ThumbnailAttempts, a => _t.ThumbnailRetryStep * a, ct);
            links.Add(new BroadcastLink(d.Id, d.Name, d.Platform, YouTubeLiveApi.WatchUrl(broadcast)));
        }
        // The wording depends on the number of links. One link gets the singular message.
        return new ScheduleOutcome(links.Count > 1
            ? $"Scheduled on {links.Count} destinations. Share the links in Watch Links."
            : "Scheduled. Share the link in Watch Links — it is the one that goes live.", links);
    }

    /// <summary>
    /// Retitles the YouTube broadcast(s) an already-running stream is publishing to, so a mid-service change shows
    /// up on the public watch page.
    /// </summary>
    public async Task<string> UpdateLiveAsync(IEnumerable<StreamingDestination> all, BroadcastDetails details,
        CancellationToken ct = default)
    {
        var title = string.IsNullOrWhiteSpace(details.Title) ? "PelvaLia Broadcast" : details.Title;
        var updated = 0;
        // Destinations without a broadcast id are skipped and not counted.
        foreach (var d in all.Where(d => IsYouTubeOAuth(d) && !string.IsNullOrEmpty(d.YouTubeBroadcastId)))
        {
            await EnsureYouTubeTokenAsync(d, false, ct);
            await _yt.UpdateBroadcastAsync(d.AccessToken!, d.YouTubeBroadcastId!, title, details.Description, ct);
            if (details.ThumbnailJpeg is { } thumb)
                await _yt.UploadThumbnailAsync(d.AccessToken!, d.YouTubeBroadcastId!, thumb,
                    _t.ThumbnailAttempts, a => _t.ThumbnailRetryStep * a, ct);
            updated++;
        }
        // A zero count means nothing matched. It is not reported as an error.
        return updated == 0 ? "There is no YouTube broadcast to update." : "Updated the live broadcast.";
    }

    /// <summary>
    /// The signed-in channel's upcoming events, which can be picked up instead of creating a second event.
    /// </summary>
    public async Task<IReadOnlyList<YouTubeUpcoming>> UpcomingAsync(IEnumerable<StreamingDestination> all,
        CancellationToken ct = default)
    {
        // Only the first qualifying destination is asked. Other channels' events are not listed.
        var d = all.FirstOrDefault(IsYouTubeOAuth);
        if (d is null) return Array.Empty<YouTubeUpcoming>();
        await EnsureYouTubeTokenAsync(d, false, ct);
        return await _yt.ListUpcomingAsync(d.AccessToken!, ct);
    }

    /// <summary>
    /// Bind a fresh stream key to an existing event so going live starts IT rather than minting a new one.
    /// The event keeps its title, thumbnail and privacy.
    /// </summary>
    public async Task<string> AttachUpcomingAsync(IEnumerable<StreamingDestination> all, YouTubeUpcoming ev,
        CancellationToken ct = default)
    {
        // Only the first qualifying destination is attached to the event.
        var d = all.FirstOrDefault(IsYouTubeOAuth);
        if (d is null) return "Sign in to a YouTube destination to read the channel's schedule.";
        await EnsureYouTubeTokenAsync(d, false, ct);
        // The stream is created before the bind. If the bind fails, this stream is left unused and
        // the destination is not changed.
        var stream = await _yt.CreateStreamAsync(d.AccessToken!, ev.Title, ct);
        try { await _yt.BindAsync(d.AccessToken!, ev.Id, stream.StreamId, ct); }
        catch (StreamingApiException ex)
        {
            // An event created as "Webcam" accepts no encoder, so say why rather than handing over a doomed event.
            throw new StreamingApiException($"YouTube would not attach an encoder to “{ev.Title}”. Events created in YouTube Studio as “Webcam” cannot take a stream from software — recreate it choosing “Streaming software”. ({ex.Message})", 0);
        }
        // Written only after the bind succeeds, so a rejected event leaves the previous broadcast
        // in place.
        d.StreamKey = stream.StreamKey;
        d.RtmpUrl = stream.RtmpUrl;
        d.YouTubeBroadcastId = ev.Id;
        d.YouTubeStreamId = stream.StreamId;
        return "Attached to “" + ev.Title + "”. Start Streaming will go live on it.";
    }
}
