/*
 * Gets stream ingest details from the Facebook Graph live-video endpoints, Twitch Helix and the
 * Vimeo API, sending every request through a shared ApiClient with a method, URL, token and
 * platform label. A Facebook broadcast follows a fixed order. PagesAsync uses a user token to list
 * pages, CreateLiveVideoAsync uses a page token to create an unpublished live video and split its
 * stream URL, and GoLiveAsync switches that video live once a feed is running and polls until
 * Facebook reports LIVE. RetitleAsync, StatusAsync and EndAsync act on the same video id. Each
 * Twitch or Vimeo method resolves an account name and stream key in one call.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Streaming;

public sealed record FacebookPage(string Id, string Name, string AccessToken);
public sealed record FacebookLiveVideo(string Id, string? RtmpUrl, string? StreamKey, string? Status, string? Permalink);

public sealed class FacebookLiveApi
{
    private const string Graph = "https://graph.facebook.com/";
    private const string P = "Facebook";
    private readonly ApiClient _api;
    /// <summary>
    /// Waits between status polls in GoLiveAsync. It defaults to Task.Delay and can be replaced so
    /// the polling loop runs without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public FacebookLiveApi(ApiClient api, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _delay = delay ?? Task.Delay;
    }

    public async Task<List<FacebookPage>> PagesAsync(string userToken, CancellationToken ct = default)
    {
        var response = await _api.SendAsync(HttpMethod.Get,
            Graph + "me/accounts?fields=id,name,access_token,tasks", userToken, P, ct: ct);
        // A missing response or a missing data field gives an empty list instead of an error.
        var data = response?["data"]?.AsArray() ?? [];
        // Missing fields become empty strings, and pages without an id or access token are then
        // dropped, because later calls need both.
        return data.Select(i => new FacebookPage(
            i?["id"]?.GetValue<string>() ?? "",
            i?["name"]?.GetValue<string>() ?? "",
            i?["access_token"]?.GetValue<string>() ?? ""))
            .Where(p => p.Id.Length > 0 && p.AccessToken.Length > 0)
            .ToList();
    }

    public static (string ServerUrl, string StreamKey) SplitStreamUrl(string? secure, string? plain)
    {
        var full = secure ?? plain;
        if (string.IsNullOrEmpty(full)) throw new StreamingApiException("Facebook did not return a stream URL.");
        var marker = full.IndexOf("/rtmp/", StringComparison.Ordinal);
        // A URL with no marker, or one that ends right at the marker, would give an empty key, so
        // both cases are rejected.
        if (marker < 0 || marker + "/rtmp/".Length >= full.Length)
            throw new StreamingApiException("Facebook returned a stream URL without a key.");
        return (full[..(marker + "/rtmp/".Length)], full[(marker + "/rtmp/".Length)..]);
    }

    public async Task<FacebookLiveVideo> CreateLiveVideoAsync(FacebookPage page, string? title, string? description, bool isPublic, CancellationToken ct = default)
    {
        // The video starts UNPUBLISHED, so it stays unpublished until GoLiveAsync switches it. A
        // blank title falls back to a default name, and any other title passes through the
        // Facebook title limit. Privacy is sent as a JSON string.
        var fields = new List<KeyValuePair<string, string>>
        {
            new("status", "UNPUBLISHED"),
            new("title", string.IsNullOrWhiteSpace(title) ? "PelvaLia Broadcast" : PlatformTextLimit.FacebookTitle(title!)),
            new("privacy", isPublic ? "{\"value\":\"EVERYONE\"}" : "{\"value\":\"SELF\"}"),
        };
        // An empty description is left out of the form instead of being sent blank.
        if (!string.IsNullOrEmpty(description)) fields.Add(new("description", description));
        var response = await _api.SendAsync(HttpMethod.Post, Graph + page.Id + "/live_videos", page.AccessToken, P, form: ApiClient.Form(fields), ct: ct);
        // Throws when no usable stream URL comes back, so a returned video always carries a server
        // and key. The permalink stays null here and comes later from GoLiveAsync.
        var (server, key) = SplitStreamUrl(response?["secure_stream_url"]?.GetValue<string>(), response?["stream_url"]?.GetValue<string>());
        return new FacebookLiveVideo(
            response?["id"]?.GetValue<string>() ?? "", server, key,
            response?["status"]?.GetValue<string>(), null);
    }

    public async Task<string?> StatusAsync(string pageToken, string liveVideoId, CancellationToken ct = default)
    {
        var response = await _api.SendAsync(HttpMethod.Get, Graph + liveVideoId + "?fields=id,status", pageToken, P, ct: ct);
        // Returns null when the response or its status field is absent.
        return response?["status"]?.GetValue<string>();
    }

    public Task RetitleAsync(string pageToken, string liveVideoId, string title, string? description, CancellationToken ct = default)
        => _api.SendAsync(HttpMethod.Post, Graph + liveVideoId, pageToken, P,
            form: ApiClient.Form(new[]
            {
                new KeyValuePair<string, string>("title", PlatformTextLimit.FacebookTitle(title)),
                new KeyValuePair<string, string>("description", description!),
            }), ct: ct);

    /// <summary>
    /// Posting end_live_video to the video id ends the broadcast.
    /// </summary>
    public Task EndAsync(string pageToken, string liveVideoId, CancellationToken ct = default)
        => _api.SendAsync(HttpMethod.Post, Graph + liveVideoId, pageToken, P,
            form: ApiClient.Form(new[] { new KeyValuePair<string, string>("end_live_video", "true") }), ct: ct);

    public async Task<(string? Permalink, string? Warning)> GoLiveAsync(
        string pageToken, string liveVideoId, int attempts, TimeSpan interval, CancellationToken ct = default)
    {
        // Sends LIVE_NOW once, then reads the status up to attempts times, waiting interval
        // between reads but not after the last one. For example, 3 attempts at 2s means three
        // reads and two waits, so about 4s of delay at most.
        await _api.SendAsync(HttpMethod.Post, Graph + liveVideoId, pageToken, P,
            form: ApiClient.Form(new[] { new KeyValuePair<string, string>("status", "LIVE_NOW") }), ct: ct);
        string? status = null;
        for (int i = 0; i < attempts; i++)
        {
            var response = await _api.SendAsync(HttpMethod.Get,
                Graph + liveVideoId + "?fields=id,status,permalink_url", pageToken, P, ct: ct);
            status = response?["status"]?.GetValue<string>();
            if (status == "LIVE")
                return (PlatformTextLimit.FacebookPermalink(response?["permalink_url"]?.GetValue<string>() ?? ""), null);
            if (i + 1 < attempts) await _delay(interval, ct);
        }
        // A video that never reaches LIVE gives a warning with the last status seen, not an
        // exception. With zero attempts no read happens, so the status in the warning is empty.
        return (null, "Facebook accepted the video feed but the live video remained " + status + ", so viewer availability is unverified.");
    }
}

public sealed class TwitchVimeoApi
{
    private readonly ApiClient _api;
    public TwitchVimeoApi(ApiClient api) => _api = api;

    public async Task<(string DisplayName, string StreamKey)> TwitchAsync(string token, string clientId, CancellationToken ct = default)
    {
        // The Client-Id header goes on both Helix calls.
        var headers = new Dictionary<string, string> { ["Client-Id"] = clientId };
        var users = await _api.SendAsync(HttpMethod.Get, "https://api.twitch.tv/helix/users", token, "Twitch", headers: headers, ct: ct);
        // The first user in data is taken as the token's account, and its id becomes the
        // broadcaster id for the stream key request.
        var user = users?["data"]?.AsArray().FirstOrDefault()
            ?? throw new StreamingApiException("Twitch did not return the account.");
        string broadcasterId = user["id"]?.GetValue<string>() ?? throw new StreamingApiException("Twitch did not return the account.");
        var keys = await _api.SendAsync(HttpMethod.Get, "https://api.twitch.tv/helix/streams/key?broadcaster_id=" + broadcasterId, token, "Twitch", headers: headers, ct: ct);
        string key = keys?["data"]?.AsArray().FirstOrDefault()?["stream_key"]?.GetValue<string>()
            ?? throw new StreamingApiException("Twitch did not return a stream key.");
        return (user["display_name"]?.GetValue<string>() ?? "", key);
    }

    public async Task<(string AccountName, string StreamKey, string ServerUrl)> VimeoAsync(string token, string title, CancellationToken ct = default)
    {
        var headers = new Dictionary<string, string> { ["Accept"] = "application/vnd.vimeo.*+json;version=3.4" };
        try
        {
            var account = await _api.SendAsync(HttpMethod.Get, "https://api.vimeo.com/me", token, "Vimeo", headers: headers, ct: ct);
            var events = await _api.SendAsync(HttpMethod.Get, "https://api.vimeo.com/me/live_events?per_page=25", token, "Vimeo", headers: headers, ct: ct);
            // Reuses the first of up to 25 existing live events that has a non-empty stream key. A
            // new event with the given title is created only when none qualifies.
            var evt = events?["data"]?.AsArray().FirstOrDefault(e => !string.IsNullOrEmpty(e?["stream_key"]?.GetValue<string>()))
                ?? await _api.SendAsync(HttpMethod.Post, "https://api.vimeo.com/me/live_events", token, "Vimeo",
                    form: ApiClient.Json(new { title }), headers: headers, ct: ct);
            string key = evt?["stream_key"]?.GetValue<string>() ?? throw new StreamingApiException("Vimeo did not return a stream key.");
            // Uses the RTMPS link first, then the RTMP link, then the default Vimeo ingest URL.
            string server = evt!["rtmps_link"]?.GetValue<string>() ?? evt["rtmp_link"]?.GetValue<string>() ?? StreamingPlatforms.DefaultRtmpUrl(StreamingPlatform.Vimeo);
            return (account?["name"]?.GetValue<string>() ?? "", key, server);
        }
        catch (StreamingApiException ex) when (ex.Status == 403)
        {
            // A 403 from any of the three calls is rethrown with the plan message and keeps status
            // 403. Other failures pass through unchanged.
            throw new StreamingApiException("Vimeo Live requires a Premium, Business, or Enterprise plan on the connected account.", 403);
        }
    }
}
