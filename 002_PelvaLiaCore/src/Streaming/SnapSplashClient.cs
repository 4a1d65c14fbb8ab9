/*
 * Connects to a portal with a connection token and ApiClient. One method checks the connection,
 * and the other publishes a live or offline state along with the chosen announcement channels.
 * Both methods return failures as status text instead of throwing, so callers can display the
 * returned string.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Streaming;

public sealed class SnapSplashClient
{
    private const string Base = "https://portal.example/api/pelvalia/";
    private readonly ApiClient _api;
    public SnapSplashClient(ApiClient api) => _api = api;

    public async Task<string> TestAsync(string token, CancellationToken ct = default)
    {
        // A blank token returns a prompt without making any network call.
        if (string.IsNullOrWhiteSpace(token)) return "Enter a SnapSplash connection token";
        try
        {
            var n = await _api.SendAsync(HttpMethod.Get, Base + "status", token, "SnapSplash", ct: ct);
            return "Connected to " + n?["organization"]?.GetValue<string>() + " — " + n?["site"]?.GetValue<string>();
        }
        catch (StreamingApiException ex) when (ex.Status == 401 || ex.Status == 403)
        {
            // A 401 or 403 means the token was refused. Any other error falls to the general catch
            // and reports its message.
            return "SnapSplash rejected this connection token.";
        }
        catch (Exception ex) { return "Connection failed: " + ex.Message; }
    }

    public async Task<string> AnnounceAsync(
        string token, bool live, string broadcastId, string? title, string? message,
        bool members, bool email, bool sms, CancellationToken ct = default)
    {
        // Each enabled flag adds one channel name, so with all flags off an empty channel list is
        // sent.
        var audiences = new List<string>();
        if (members) audiences.Add("member_push");
        if (email) audiences.Add("email");
        if (sms) audiences.Add("sms");
        try
        {
            // When going offline, eventId and watchUrl are sent as empty strings. When live, the
            // watch URL is built from the broadcast id by YouTubeLiveApi.
            var payload = new
            {
                state = live ? "live" : "offline",
                eventId = live ? broadcastId : "",
                watchUrl = live ? YouTubeLiveApi.WatchUrl(broadcastId) : "",
                title,
                message,
                channels = audiences,
            };
            await _api.SendAsync(HttpMethod.Post, Base + "live", token, "SnapSplash", form: ApiClient.Json(payload), ct: ct);
            // The result text depends only on the live flag, not on anything in the response.
            return live ? "Live page and announcements updated" : "Live page is offline";
        }
        catch (Exception ex) { return "Announcement failed: " + ex.Message; }
    }
}
