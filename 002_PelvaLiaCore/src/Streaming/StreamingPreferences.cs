/*
 * Exposes streaming settings as typed properties over an IPreferences store: announcement switches
 * and texts, the broadcast description, a scheduled start, and per-platform OAuth credentials.
 * Each property reads or writes its own key on every access, so nothing is cached here and a
 * change made elsewhere to the store shows up on the next read.
 */
using System.Globalization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Streaming;

public sealed class StreamingPreferences
{
    /// <summary>Keychain/item-store account for the SnapSplash relay connection token.</summary>
    public const string SnapSplashSecretKey = "com.lumenaproductions.pelvalia.snapsplash/connection-token";

    private readonly IPreferences _p;
    public StreamingPreferences(IPreferences p) => _p = p;

    public bool AnnounceMembers { get => _p.GetBool("streaming.announcements.members", true); set => _p.SetBool("streaming.announcements.members", value); }
    public bool AnnounceEmail   { get => _p.GetBool("streaming.announcements.email", true);   set => _p.SetBool("streaming.announcements.email", value); }
    public bool AnnounceSms     { get => _p.GetBool("streaming.announcements.sms", true);     set => _p.SetBool("streaming.announcements.sms", value); }
    /// <summary>
    /// The default text applies only when GetString yields null; any stored string is returned as
    /// is.
    /// </summary>
    public string AnnouncementTitle   { get => _p.GetString("streaming.announcements.title") ?? "Church is live";                    set => _p.SetString("streaming.announcements.title", value); }
    public string AnnouncementMessage { get => _p.GetString("streaming.announcements.message") ?? "We’re live now. Join us online!";  set => _p.SetString("streaming.announcements.message", value); }
    public string BroadcastDescription { get => _p.GetString("streaming.broadcast.description") ?? "";                                set => _p.SetString("streaming.broadcast.description", value); }
    public DateTime? ScheduledStart
    {
        get {
            var s = _p.GetString("streaming.schedule.start");
            // The value is stored with the round-trip "O" format, and RoundtripKind keeps its Kind
            // on reading, so a UTC time written with a trailing Z comes back as UTC; an unparsable
            // string reads as null.
            return s is not null && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
        }
        // Assigning null passes null to SetString.
        set => _p.SetString("streaming.schedule.start", value?.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>Target recap length in seconds. Default 60s.</summary>
    public double RecapTargetSeconds { get => _p.GetDouble("recapTargetSeconds", 60.0); set => _p.SetDouble("recapTargetSeconds", value); }

    /// <summary>
    /// For example, Twitch reads "streaming.oauth.twitch.clientId".
    /// </summary>
    public string? OAuthClientId(StreamingPlatform p) => _p.GetString("streaming.oauth." + Key(p) + ".clientId");
    public string? OAuthClientSecret(StreamingPlatform p) => _p.GetString("streaming.oauth." + Key(p) + ".clientSecret");
    /// <summary>
    /// Every platform other than the three named ones maps to "other", so they all share one client
    /// ID and secret.
    /// </summary>
    private static string Key(StreamingPlatform p) => p switch { StreamingPlatform.YouTube => "youtube", StreamingPlatform.Twitch => "twitch", StreamingPlatform.Vimeo => "vimeo", _ => "other" };
}
