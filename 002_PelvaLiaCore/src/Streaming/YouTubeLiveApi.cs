/*
 * Wraps the YouTube Data API v3 live-streaming calls behind one shared ApiClient, and every
 * request carries the token, the "YouTube" label and authorized: true. A caller creates a stream,
 * creates a broadcast, binds them, and then uses VerifyLiveAsync to poll both until video is
 * active and the broadcast is live. UploadThumbnailAsync and CompleteAsync act on the same
 * broadcast id later. Chat is read by resolving the liveChatId once, then calling
 * ChatMessagesAsync repeatedly with the token from the previous page. The class keeps no
 * per-broadcast state, so callers carry the token and ids between calls; all waits go through the
 * injected delay.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Streaming;

// The live chat messages returned by one poll, with the page token and the polling interval
// for the next poll.
public sealed record YouTubeChatPage(
    IReadOnlyList<(DateTime? Published, string Text, string Author)> Messages,
    string? NextPageToken, int PollingIntervalMillis);

/// <summary>
/// YouTube Live Streaming, v3: create an RTMP stream, create a broadcast,
/// bind them, then poll until the stream reports "active" and the broadcast
/// reports "live".
/// </summary>
public sealed class YouTubeLiveApi
{
    /// <summary>
    /// Relative paths such as "channels?…" are appended to this prefix. The thumbnail upload uses a
    /// different host and does not use it.
    /// </summary>
    private const string Base = "https://www.googleapis.com/youtube/v3/";
    /// <summary>
    /// Label passed as the provider argument on every SendAsync call made here.
    /// </summary>
    private const string P = "YouTube";
    private readonly ApiClient _api;
    /// <summary>
    /// Used for every wait between polls and retries, so a test can substitute an instant or
    /// recording delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public YouTubeLiveApi(ApiClient api, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        // The default honours the cancellation token, so a cancelled poll stops during a wait
        // rather than after it.
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    }

    private Task<JsonNode?> Get(string rel, string token, CancellationToken ct) =>
        _api.SendAsync(HttpMethod.Get, Base + rel, token, P, authorized: true, ct: ct);
    /// <summary>
    /// A null body becomes an empty StringContent, so bind and transition still send a POST body
    /// even though all their parameters are in the query string.
    /// </summary>
    private Task<JsonNode?> Post(string rel, string token, object? body, CancellationToken ct) =>
        _api.SendAsync(HttpMethod.Post, Base + rel, token, P, authorized: true,
                       form: body == null ? new StringContent("") : ApiClient.Json(body), ct: ct);

    /// <summary>Channel title and channel id of the authorized account.</summary>
    public async Task<(string Title, string ChannelId)> GetChannelAsync(
        string token, CancellationToken ct = default)
    {
        var j = await Get("channels?part=snippet&mine=true", token, ct);
        // Only the first channel item is used. A missing or empty items array throws with status
        // 0, but missing title or id fields fall back to empty strings.
        var c = j?["items"]?.AsArray().FirstOrDefault()
                ?? throw new StreamingApiException("YouTube did not return an authorized channel.", 0);
        return (c["snippet"]?["title"]?.GetValue<string>() ?? "",
                c["id"]?.GetValue<string>() ?? "");
    }

    /// <summary>RTMP stream; the RTMPS ingestion address is preferred over the
    /// plain one, and the stream key is returned separately.</summary>
    public async Task<YouTubeStreamInfo> CreateStreamAsync(
        string token, string title, CancellationToken ct = default)
    {
        // Frame rate, resolution and ingestion type are fixed here, and isReusable is false, so
        // each call makes a single-use stream.
        var j = await Post("liveStreams?part=snippet,cdn,contentDetails", token,
            new
            {
                snippet = new { title },
                cdn = new { frameRate = "30fps", ingestionType = "rtmp", resolution = "1080p" },
                contentDetails = new { isReusable = false },
            }, ct);
        var ing = j?["cdn"]?["ingestionInfo"];
        var key = ing?["streamName"]?.GetValue<string>();
        // The RTMPS address wins when present; the plain ingestion address is used only if it is
        // absent.
        var url = ing?["rtmpsIngestionAddress"]?.GetValue<string>()
                  ?? ing?["ingestionAddress"]?.GetValue<string>();
        // The id, the key and some address must all be present, otherwise it throws before
        // building the result.
        if (j?["id"] == null || key == null || url == null)
            throw new StreamingApiException(
                "Could not parse the YouTube response: missing ingestion info.", 0);
        // The chosen address goes through DestinationRules.MigrateUrl before it is returned
        // alongside the id and key.
        return new YouTubeStreamInfo(j["id"]!.GetValue<string>(), key,
                                     DestinationRules.MigrateUrl(url));
    }

    /// <summary>Scheduled start time: now plus the given offset.</summary>
    public static DateTime GoLiveStart(DateTime nowUtc, TimeSpan offset) => nowUtc + offset;

    /// <summary>
    /// Converts to UTC first, and a DateTime of Unspecified kind is treated as local by
    /// ToUniversalTime. The output is whole seconds with a literal Z; milliseconds are dropped.
    /// </summary>
    public static string Iso(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public async Task<string> CreateBroadcastAsync(
        string token, string title, string description, DateTime startUtc,
        bool isPublic, bool startNow, CancellationToken ct = default)
    {
        // Title and description pass through PlatformTextLimit first. Auto-start and auto-stop are
        // both tied to startNow, so without it YouTube will not start or stop the broadcast from
        // the stream by itself.
        var j = await Post("liveBroadcasts?part=snippet,status,contentDetails", token,
            new
            {
                snippet = new
                {
                    title = PlatformTextLimit.YouTubeTitle(title),
                    description = PlatformTextLimit.YouTubeDescription(description),
                    scheduledStartTime = Iso(startUtc),
                },
                status = new { privacyStatus = isPublic ? "public" : "private",
                               selfDeclaredMadeForKids = false },
                contentDetails = new { enableAutoStart = startNow, enableAutoStop = startNow },
            }, ct);
        return j?["id"]?.GetValue<string>()
               ?? throw new StreamingApiException("Could not parse the YouTube response: no broadcast id.", 0);
    }

    /// <summary>
    /// The response body is discarded. A failure only surfaces if ApiClient.SendAsync throws.
    /// </summary>
    public Task BindAsync(string token, string broadcastId, string streamId,
                          CancellationToken ct = default) =>
        Post($"liveBroadcasts/bind?part=id,snippet,contentDetails&id={broadcastId}" +
             $"&streamId={streamId}", token, null, ct);

    /// <summary>The stream's streamStatus, or null if the response doesn't
    /// carry one.</summary>
    public async Task<string?> StreamStatusAsync(string token, string streamId,
                                                 CancellationToken ct = default)
    {
        var j = await Get($"liveStreams?part=status&id={streamId}", token, ct);
        return j?["items"]?.AsArray().FirstOrDefault()?["status"]?["streamStatus"]?.GetValue<string>();
    }

    /// <summary>The broadcast's lifeCycleStatus, or null if the response
    /// doesn't carry one.</summary>
    public async Task<string?> BroadcastLifecycleAsync(
        string token, string broadcastId, CancellationToken ct = default)
    {
        var j = await Get($"liveBroadcasts?part=status&id={broadcastId}", token, ct);
        return j?["items"]?.AsArray().FirstOrDefault()?["status"]?["lifeCycleStatus"]?.GetValue<string>();
    }

    /// <summary>True for a broadcast that can be edited and re-bound to a new stream.</summary>
    public static bool IsReusable(string? lifecycle) =>
        lifecycle is "created" or "ready" or "testing";

    /// <summary>Updates an existing broadcast's title/description in place, preserving
    /// its scheduledStartTime.</summary>
    public async Task UpdateBroadcastAsync(
        string token, string broadcastId, string title, string description,
        CancellationToken ct = default)
    {
        // The PUT sends a whole snippet, so the current scheduledStartTime is read first and
        // echoed back. If the lookup finds none, null is sent in its place.
        var d = await Get($"liveBroadcasts?part=snippet&id={broadcastId}", token, ct);
        var scheduled = d?["items"]?.AsArray().FirstOrDefault()?["snippet"]?["scheduledStartTime"]?.GetValue<string>();
        await _api.SendAsync(HttpMethod.Put, Base + "liveBroadcasts?part=snippet", token, P,
            authorized: true, form: ApiClient.Json(new {
                id = broadcastId,
                snippet = new {
                    title = PlatformTextLimit.YouTubeTitle(title),
                    description = PlatformTextLimit.YouTubeDescription(description),
                    scheduledStartTime = scheduled,
                },
            }), ct: ct);
    }

    /// <summary>
    /// Asks YouTube to move the broadcast to the complete state; the response is ignored.
    /// </summary>
    public Task CompleteAsync(string token, string broadcastId, CancellationToken ct = default) =>
        Post($"liveBroadcasts/transition?broadcastStatus=complete&id={broadcastId}",
             token, null, ct);

    /// <summary>
    /// Polls until the stream reports "active", then until the broadcast
    /// reports "live". Returns the human-readable unverified state (null when
    /// verified).
    /// </summary>
    public async Task<string?> VerifyLiveAsync(
        string token, string streamId, string broadcastId,
        int attempts, TimeSpan interval, CancellationToken ct = default)
    {
        // Phase one polls the stream only. Phase two, polling the broadcast, runs only after the
        // stream is active.
        var ok = false;
        for (var i = 0; i < attempts && !ok; i++)
        {
            if (await StreamStatusAsync(token, streamId, ct) == "active")
            {
                ok = true;
                break;
            }
            // There is no wait after the last attempt. With attempts = 10, each phase makes up to
            // 10 polls and 9 waits.
            if (i + 1 < attempts) await _delay(interval, ct);
        }
        // The reported seconds come from attempts × interval, not measured time, and are
        // truncated. For example, 10 × 3 s gives 30. With attempts 0 neither loop runs and phase
        // one reports 0 seconds.
        var secs = (int)(attempts * interval.TotalSeconds);
        if (!ok)
            return $"YouTube received the RTMP connection but did not mark the stream active within {secs} seconds.";

        string? state = null;
        for (var i = 0; i < attempts; i++)
        {
            state = await BroadcastLifecycleAsync(token, broadcastId, ct);
            // Null means verified; any other return is a message for the user.
            if (state == "live") return null;
            if (i + 1 < attempts) await _delay(interval, ct);
        }
        // The last seen lifecycle is quoted. If every poll returned null, the interpolation is
        // empty.
        return $"YouTube received active video, but automatic broadcast start remained {state} for {secs} seconds, so viewer availability is unverified.";
    }

    /// <summary>
    /// The broadcast id is used directly as the video id in the watch link.
    /// </summary>
    public static string WatchUrl(string broadcastId) => "https://www.youtube.com/watch?v=" + broadcastId;

    /// <summary>
    /// Sets the live broadcast's custom thumbnail. Any failure yields a reason
    /// string rather than an exception; a 404 is retried after
    /// <paramref name="wait"/> until the attempts run out.
    /// </summary>
    public async Task<string?> UploadThumbnailAsync(
        string token, string broadcastId, byte[] jpeg,
        int attempts, Func<int, TimeSpan> wait, CancellationToken ct = default)
    {
        string? last = null;
        // Math.Max makes at least one upload attempt even when attempts is zero or negative.
        for (var attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
        {
            try
            {
                var content = new ByteArrayContent(jpeg);
                content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                // Thumbnails live on the upload host, not the data API's base.
                await _api.SendAsync(HttpMethod.Post,
                    "https://www.googleapis.com/upload/youtube/v3/thumbnails/set" +
                    $"?videoId={broadcastId}&uploadType=media", token, P,
                    authorized: true, form: content, ct: ct);
                // Success returns null, matching the convention that a string result is a failure
                // reason.
                return null;
            }
            catch (StreamingApiException ex)
            {
                last = ThumbnailMessage(ex);
                // Only a 404 is retried, and only while attempts remain. With attempts 3 and three
                // 404s, it waits wait(1), then wait(2), then returns the third message.
                if (ex.Status != 404 || attempt >= attempts) return last;
                await _delay(wait(attempt), ct);
            }
        }
        return last;
    }

    private static string ThumbnailMessage(StreamingApiException ex)
    {
        // A 403 is reported as the channel lacking custom-thumbnail permission, with the broadcast
        // left on YouTube's own frame.
        if (ex.Status == 403)
            return "YouTube would not accept the thumbnail — the channel must be verified" +
                   " at youtube.com/verify before it can use custom thumbnails. The" +
                   " broadcast is live with YouTube's own frame.";
        // This is a case-insensitive search of the exception text for the API's invalidImage
        // reason.
        if (ex.Message.Contains("invalidImage", StringComparison.OrdinalIgnoreCase))
            return "YouTube rejected the thumbnail image. Use a JPEG under 2 MB.";
        return "The thumbnail could not be set: " + ex.Message +
               ". The broadcast is live with YouTube's own frame.";
    }

    /// <summary>Upcoming broadcasts, earliest scheduled first; those without a
    /// scheduled time come last.</summary>
    public async Task<List<YouTubeUpcoming>> ListUpcomingAsync(
        string token, CancellationToken ct = default)
    {
        // Only the first page of at most 25 upcoming broadcasts is requested; no page token is
        // followed.
        var j = await Get("liveBroadcasts?part=snippet,status,contentDetails&broadcastStatus=upcoming" +
                          "&maxResults=25&mine=true", token, ct);
        var items = j?["items"]?.AsArray() ?? new JsonArray();
        return items.Select(i =>
        {
            var raw = i!["snippet"]?["scheduledStartTime"]?.GetValue<string>();
            // Times are read as UTC. An absent or unparsable value becomes null, which sorts as
            // DateTime.MaxValue and therefore last; OrderBy is stable, so ties keep YouTube's
            // order.
            DateTime? start = DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var d) ? d : null;
            // Missing string fields become empty strings, but boundStreamId stays null when the
            // broadcast has no bound stream.
            return new YouTubeUpcoming(i["id"]?.GetValue<string>() ?? "",
                i["snippet"]?["title"]?.GetValue<string>() ?? "", start,
                i["status"]?["lifeCycleStatus"]?.GetValue<string>() ?? "",
                i["status"]?["privacyStatus"]?.GetValue<string>() ?? "",
                i["contentDetails"]?["boundStreamId"]?.GetValue<string>());
        }).OrderBy(x => x.ScheduledStart ?? DateTime.MaxValue).ToList();
    }

    // ---- Live chat, polled page by page with the page token YouTube hands back. ----

    public async Task<string?> LiveChatIdAsync(string token, string broadcastId,
                                                CancellationToken ct = default)
    {
        // Returns null when the broadcast or its liveChatId is absent, for example when no chat is
        // attached.
        var j = await Get($"liveBroadcasts?part=snippet&id={broadcastId}", token, ct);
        return j?["items"]?.AsArray().FirstOrDefault()?["snippet"]?["liveChatId"]?.GetValue<string>();
    }

    public async Task<YouTubeChatPage> ChatMessagesAsync(
        string token, string liveChatId, string? pageToken, CancellationToken ct = default)
    {
        // The first call passes a null pageToken and gets the current page. Later calls pass the
        // returned token, which is URL-escaped here.
        var j = await Get("liveChat/messages?part=snippet,authorDetails&maxResults=2000" +
                          $"&liveChatId={liveChatId}" +
                          (pageToken != null ? "&pageToken=" + Uri.EscapeDataString(pageToken) : ""), token, ct);
        var items = j?["items"]?.AsArray() ?? new JsonArray();
        // Each message's publish time is parsed as UTC, or null if unparsable. Missing text or
        // author becomes an empty string, and entries with empty text are dropped afterwards.
        var messages = items.Select(i => (
            Published: DateTime.TryParse(i?["snippet"]?["publishedAt"]?.GetValue<string>(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var pub) ? pub : (DateTime?)null,
            Text: i?["snippet"]?["displayMessage"]?.GetValue<string>() ?? "",
            Author: i?["authorDetails"]?["displayName"]?.GetValue<string>() ?? ""))
            .Where(m => m.Text.Length > 0).ToList();
        var next = j?["nextPageToken"]?.GetValue<string>();
        // An absent polling interval becomes 0, so the caller must choose its own floor before
        // waiting.
        var poll = j?["pollingIntervalMillis"]?.GetValue<int>() ?? 0;
        return new YouTubeChatPage(messages, next, poll);
    }
}
