using PelvaLia.Core.Models;

namespace PelvaLia.Core.Streaming;

/// <summary>
/// Order matters: SupportsOAuth treats everything up to Vimeo as OAuth-capable, so inserting a
/// member before Vimeo changes which platforms offer sign-in.
/// </summary>
public enum StreamingPlatform
{
    Facebook,
    YouTube,
    Twitch,
    Vimeo,
    Custom,
    Subsplash,
    BoxCast,
    Resi,
    Srt,
    Whip,
}

public static class StreamingPlatforms
{
    /// <summary>
    /// These strings are what FromRaw matches on, so renaming one breaks lookups of the old name.
    /// Custom has no arm of its own and falls through to "Custom RTMP".
    /// </summary>
    public static string Raw(this StreamingPlatform p) => p switch
    {
        StreamingPlatform.Facebook => "Facebook Live",
        StreamingPlatform.YouTube => "YouTube Live",
        StreamingPlatform.Twitch => "Twitch",
        StreamingPlatform.Vimeo => "Vimeo",
        StreamingPlatform.Subsplash => "Subsplash",
        StreamingPlatform.BoxCast => "BoxCast",
        StreamingPlatform.Resi => "Resi (Church Streaming TV)",
        StreamingPlatform.Srt => "Custom SRT",
        StreamingPlatform.Whip => "Custom WHIP",
        _ => "Custom RTMP",
    };

    /// <summary>
    /// Only SRT and WHIP go out without a stream key.
    /// </summary>
    public static bool RequiresStreamKey(this StreamingPlatform p) => p is not (StreamingPlatform.Srt or StreamingPlatform.Whip);

    public static string StreamKeyLabel(this StreamingPlatform p) => p switch
    {
        StreamingPlatform.Srt => "Stream ID (optional)",
        StreamingPlatform.Whip => "Bearer Token (optional)",
        _ => "Stream Key",
    };

    public static string ServerPlaceholder(this StreamingPlatform p) => p switch
    {
        StreamingPlatform.Srt => "srt://host:port",
        StreamingPlatform.Whip => "https://…/whip",
        _ => "rtmp://...",
    };

    /// <summary>
    /// The match is exact and case-sensitive. The cast to nullable lets an unknown name return null
    /// rather than Facebook, the enum's zero value.
    /// </summary>
    public static StreamingPlatform? FromRaw(string raw) => Enum.GetValues<StreamingPlatform>().Cast<StreamingPlatform?>().FirstOrDefault(p => p!.Value.Raw() == raw);

    /// <summary>
    /// This relies on the declaration order above: Facebook, YouTube, Twitch and Vimeo are exactly
    /// the members at or below Vimeo.
    /// </summary>
    public static bool SupportsOAuth(this StreamingPlatform p) => p <= StreamingPlatform.Vimeo;

    /// <summary>Best-guess default ingest URL for well-known platforms.</summary>
    /// <remarks>YouTube's default is RTMPS, not RTMP. A stored RTMP YouTube URL is migrated on load — see <see cref="DestinationRules.MigrateUrl"/>.</remarks>
    public static string DefaultRtmpUrl(this StreamingPlatform p) => p switch
    {
        StreamingPlatform.Facebook => "rtmps://live-api-s.facebook.com:443/rtmp/",
        StreamingPlatform.YouTube => "rtmps://a.rtmps.youtube.com:443/live2",
        StreamingPlatform.Twitch => "rtmps://live.twitch.tv:443/app/",
        StreamingPlatform.Vimeo => "rtmps://rtmp-global.cloud.vimeo.com:443/live/",
        StreamingPlatform.BoxCast => "rtmp://rtmp.boxcast.com/live/",
        _ => "",
    };

    /// <summary>
    /// Custom, SRT and WHIP have no help page and get an empty string.
    /// </summary>
    public static string HelpUrl(this StreamingPlatform p) => p switch
    {
        StreamingPlatform.Facebook => "https://www.facebook.com/live/producer",
        StreamingPlatform.YouTube => "https://studio.youtube.com/channel/UC/livestreaming",
        StreamingPlatform.Twitch => "https://dashboard.twitch.tv/settings/stream",
        StreamingPlatform.Vimeo => "https://vimeo.com/manage/livestreaming",
        StreamingPlatform.Subsplash => "https://dashboard.subsplash.com",
        StreamingPlatform.BoxCast => "https://dashboard.boxcast.com",
        StreamingPlatform.Resi => "https://control.rfresi.com",
        _ => "",
    };
}

/// <summary>
/// How much <see cref="StreamingDestination.ClearCredentials"/> forgets, spelled out at call sites instead of leaving it to each caller to forget something.
/// </summary>
public enum CredentialScope
{
    /// <summary>The broadcast this run, and what proves an account still exists.</summary>
    Broadcast,

    /// <summary>Everything <see cref="Broadcast"/> clears, plus the signed-in account and the provider credentials that cannot be refreshed on their own.</summary>
    All,
}

public sealed class StreamingDestination
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public StreamingPlatform Platform { get; set; } = StreamingPlatform.Custom;
    /// <summary>
    /// Both setters trim, so stray spaces pasted around a URL or key are never stored. A null value
    /// throws.
    /// </summary>
    public string RtmpUrl { get => _rtmpUrl; set => _rtmpUrl = value.Trim(); }
    public string StreamKey { get => _streamKey; set => _streamKey = value.Trim(); }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime? TokenExpiry { get; set; }
    public string? AccountName { get; set; }
    public string? AccountId { get; set; }
    public string? YouTubeBroadcastId { get; set; }
    public string? YouTubeStreamId { get; set; }
    public string? FacebookUserAccessToken { get; set; }
    public string? FacebookLiveVideoId { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>What this session publishes. Left null, <see cref="Programme"/> reads as the default target.</summary>
    public ProgrammeTarget? StoredProgramme { get; set; }
    /// <summary>
    /// Setting this always stores a value, even the default one, so StoredProgramme is non-null
    /// from then on.
    /// </summary>
    public ProgrammeTarget Programme { get => StoredProgramme ?? default; set => StoredProgramme = value; }
    /// <summary>Who may watch this session's broadcast. See <see cref="Programme"/>.</summary>
    public BroadcastVisibility? StoredVisibility { get; set; } = BroadcastVisibility.Public;
    public BroadcastVisibility Visibility { get => StoredVisibility ?? default; set => StoredVisibility = value; }
    /// <summary>Whether this YouTube destination was signed in with Google; null for one stored before this field existed.</summary>
    /// <remarks>What <see cref="UsesYouTubeOAuth"/> reads first when present, with the three ids as the fallback.</remarks>
    public bool? YouTubeUsesOAuth { get; set; }

    /// <summary>True when the YouTube destination was signed in here. A YouTube destination with only <see cref="AccessToken"/> set and no broadcast or stream id is a supplied ingest URL and stream name, not something signed in.</summary>
    /// <remarks>A stored answer wins; the fallback is only for a destination signed in before <see cref="YouTubeUsesOAuth"/> existed, so the OAuth account's ids are what it must still count.</remarks>
    public bool UsesYouTubeOAuth => YouTubeUsesOAuth ?? Platform == StreamingPlatform.YouTube && Has(AccessToken) && Has(YouTubeBroadcastId) && Has(YouTubeStreamId);

    private static bool Has(string? s) => !string.IsNullOrEmpty(s);
    private string _rtmpUrl = "";
    private string _streamKey = "";

    /// <summary>An empty destination on the custom platform, with no ingest URL or key.</summary>
    public StreamingDestination() { }

    /// <summary>
    /// A blank or whitespace URL takes the platform's default ingest. That default is empty for
    /// Custom, Subsplash, Resi, SRT and WHIP.
    /// </summary>
    public StreamingDestination(string name, StreamingPlatform platform, string rtmpUrl = "", string streamKey = "")
    {
        Name = name;
        Platform = platform;
        RtmpUrl = string.IsNullOrWhiteSpace(rtmpUrl) ? platform.DefaultRtmpUrl() : rtmpUrl;
        StreamKey = streamKey;
    }

    /// <summary>True when the destination holds enough to go live with: an OAuth session for the provider's live API, or a ready ingest URL — a server address and stream name, used as-is and never proven against the provider.</summary>
    public bool IsConnected
    {
        get
        {
            // This check comes first, so swapped fields never read as connected on any platform.
            if (StreamKeyIsAServerAddress) return false; // the URL and key are swapped
            // A signed-in YouTube destination needs the token, both ids and a key. Any one of them
            // missing reads as disconnected.
            if (Platform == StreamingPlatform.YouTube && UsesYouTubeOAuth) return Has(AccessToken) && Has(YouTubeBroadcastId) && Has(YouTubeStreamId) && StreamKey.Length > 0;
            // For SRT and WHIP, connected means the URL is one StreamTransport.From accepts; the
            // key is never consulted.
            if (!Platform.RequiresStreamKey()) return StreamTransport.From(RtmpUrl) is not null; // SRT/WHIP keep theirs optional, and carry no key at all — don't call an optional credential missing
            return StreamKey.Length > 0;
        }
    }

    /// <summary>
    /// Only the token and key are checked here, not the YouTube broadcast or stream ids.
    /// </summary>
    public bool IsOAuthConnected => Platform.SupportsOAuth() && Has(AccessToken) && StreamKey.Length > 0;

    public bool StreamKeyIsAServerAddress
    {
        get
        {
            var v = StreamKey.ToLowerInvariant();
            return new[] { "rtmp://", "rtmps://", "http://", "https://", "srt://" }.Any(v.StartsWith);
        }
    }

    public string FullRtmpUrl => RtmpUrl.EndsWith('/') ? RtmpUrl + StreamKey : RtmpUrl + "/" + StreamKey;

    /// <summary>Forget what identifies this session's broadcast, so the next run cannot rejoin it. <see cref="CredentialScope.All"/> also signs the account out.</summary>
    public void ClearCredentials(CredentialScope scope)
    {
        // Both scopes end here. Name, platform, URL and the refresh token survive a Broadcast
        // clear, so the account can start a new broadcast without signing in again.
        AccessToken = null; TokenExpiry = null; StreamKey = "";
        YouTubeBroadcastId = null; YouTubeStreamId = null; FacebookLiveVideoId = null;
        if (scope != CredentialScope.All) return;
        RefreshToken = null; AccountName = null; AccountId = null; FacebookUserAccessToken = null;
    }

    /// <summary>A sign-in that returned no refresh token keeps the one it already had, where overwriting it with null would drop a live account.</summary>
    /// <remarks>That happens when the account has signed in with this OAuth client before; Google omits the refresh token then.</remarks>
    public static string? RetainedRefreshToken(string? incoming, string? existing) => string.IsNullOrEmpty(incoming) ? existing : incoming;

    /// <summary>
    /// The copy keeps the same Id, so a lookup by Id, as in SetPrimary, finds the original and the
    /// clone alike.
    /// </summary>
    public StreamingDestination Clone() => (StreamingDestination)MemberwiseClone();
}

public static class DestinationRules
{
    /// <summary>The two rows a fresh install is seeded with: one YouTube, one Facebook, both without a key so nothing connects on its own.</summary>
    public static List<StreamingDestination> Defaults() => new()
    {
        new StreamingDestination("Primary Stream", StreamingPlatform.YouTube),
        new StreamingDestination("Secondary Stream", StreamingPlatform.Facebook),
    };

    /// <summary>A row's title when the operator picks a platform and makes no name of their own.</summary>
    /// <remarks>Naming the platform, not the slot: a row you can see the meaning of is harder to get wrong than one whose meaning comes from where it sits in the list.</remarks>
    public static string NewName(StreamingPlatform p) => p.Raw() + " Stream";

    /// <summary>Brings a stored RTMP YouTube URL up to the RTMPS default, and gives an RTMPS URL without a port an explicit :443.</summary>
    public static string MigrateUrl(string url)
    {
        var u = url.Trim();
        // Only this exact address, with or without a trailing slash and in any case, is rewritten.
        // Other plain-RTMP YouTube URLs pass through unchanged.
        if (u.Equals("rtmp://a.rtmp.youtube.com/live2", StringComparison.OrdinalIgnoreCase) || u.Equals("rtmp://a.rtmp.youtube.com/live2/", StringComparison.OrdinalIgnoreCase))
            return "rtmps://a.rtmps.youtube.com:443/live2";
        if (u.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(u, UriKind.Absolute, out var ok) && ok.IsDefaultPort && !HasExplicitPort(u))
        {
            // Spell out the RTMPS port after the host.
            var at = u["rtmps://".Length..].IndexOf('/');
            return at < 0 ? u + ":443" : "rtmps://" + u["rtmps://".Length..][..at] + ":443" + u["rtmps://".Length..][at..];
        }
        return u;
    }

    /// <summary>
    /// Only the host part, before the first '/' or '?', is examined, and any colon there counts as
    /// a port.
    /// </summary>
    static bool HasExplicitPort(string url) => url["rtmps://".Length..].Split('/', '?')[0].Contains(':');

    /// <summary>Run on every load, not once: a session file someone edited by hand can declare "YouTube Live" with a plain-RTMP URL just as easily as an old one.</summary>
    public static void Migrate(List<StreamingDestination> list)
    {
        // Any RTMPS URL, not just a YouTube one, gains an explicit :443. Once spelled out, a
        // second run changes nothing.
        foreach (var d in list)
            if (d.Platform == StreamingPlatform.YouTube || d.RtmpUrl.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase)) d.RtmpUrl = MigrateUrl(d.RtmpUrl);
    }

    /// <summary>Keeps the "Primary Stream" promise true through an edit: when the first entry is off, or only one is on, the first enabled destination is moved to the top.</summary>
    public static void ReconcilePrimary(List<StreamingDestination> list)
    {
        if (list.Count == 0) return;
        var enabled = list.Where(d => d.IsEnabled).ToList();
        if (enabled.Count == 0) return; // nothing is ever going out, so nothing is the primary out
        // [A off, B on, C on] becomes [B, A, C], and [A off, B off, C on] becomes [C, A, B]. [A
        // on, B off, C on] stays as it is. With one enabled entry already first, the move is a
        // no-op.
        if (!list[0].IsEnabled || enabled.Count == 1)
        {
            var promoted = enabled[0];
            list.Remove(promoted);
            list.Insert(0, promoted);
        }
        // Otherwise untouched — several are on and the first entry is already one of them.
    }

    /// <summary>Promotes a destination to first if it is enabled; an off one is a choice to keep it out, so promoting it is refused, not reordered.</summary>
    public static bool SetPrimary(List<StreamingDestination> list, Guid id)
    {
        var d = list.FirstOrDefault(x => x.Id == id);
        // An unknown id or a disabled entry returns false and leaves the list in its original
        // order.
        if (d is null || !d.IsEnabled) return false;
        list.Remove(d);
        list.Insert(0, d);
        return true;
    }
}
