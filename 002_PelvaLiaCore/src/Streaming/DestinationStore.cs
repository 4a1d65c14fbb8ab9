/*
 * Loads and saves a list of streaming destinations as a JSON array in a file, and keeps each
 * destination's stream key and tokens in an ISecretStore under keys built from its id and a secret
 * kind. Load decodes the array and returns DestinationRules.Defaults() when the file is missing,
 * unreadable, not an array or yields no valid entries. It then runs DestinationRules.Migrate,
 * moves any secrets still written in the JSON into the store, refills the secret fields from the
 * store, and rewrites the file if anything moved. Save writes the secrets first and then the JSON
 * without them, through a temporary file. Remove clears only the secrets.
 */
using PelvaLia.Core.Models;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Streaming;

/// <summary>
/// Persists streaming destinations in data.json, with their secrets kept in the secret store.
/// Tolerant/additive decode: unknown keys are ignored and missing ones take defaults, so an old
/// saved file (or one with new fields) never fails to load.
/// </summary>
public sealed class DestinationStore
{
    // Service prefix of every stored secret; changing it strands the secrets of existing destinations.
    public const string SecretService = "com.talsafen.pelvalia.facebook-live";

    private readonly string _path;
    private readonly ISecretStore _secrets;

    public DestinationStore(string path, ISecretStore secrets)
    {
        _path = path;
        _secrets = secrets;
    }

    /// <summary>
    /// Produces keys such as SecretService + "/" + the upper-case hyphenated id + ".stream-key".
    /// The upper-casing makes a key independent of how the Guid was formatted when it was parsed.
    /// </summary>
    private static string SecretKey(Guid id, string kind) => $"{SecretService}/{id.ToString("D").ToUpperInvariant()}.{kind}";

    public List<StreamingDestination> Load()
    {
        List<StreamingDestination> list;
        try
        {
            if (!File.Exists(_path)) return DestinationRules.Defaults();
            if (JsonNode.Parse(File.ReadAllText(_path)) is not JsonArray root)
                return DestinationRules.Defaults();
            // Non-object entries are skipped, and so are objects that Decode rejects for an
            // unknown platform or an unparsable id.
            list = root.OfType<JsonObject>().Select(Decode).Where(d => d != null).Select(d => d!).ToList();
        }
        catch (Exception x) when (x is JsonException or IOException)
        {
            return DestinationRules.Defaults();
        }
        // A file holding only invalid entries is treated like a missing file.
        if (list.Count == 0) return DestinationRules.Defaults();

        DestinationRules.Migrate(list);

        var migrated = false;
        foreach (var d in list)
        {
            // Move reports true only for a non-empty plaintext value. Encode writes streamKey as
            // "" and no token fields at all, so once a file has been saved, later loads find
            // nothing to move.
            migrated |= Move(d.Id, "stream-key", d.StreamKey);
            migrated |= Move(d.Id, "page-access-token", d.AccessToken);
            migrated |= Move(d.Id, "refresh-token", d.RefreshToken);
            migrated |= Move(d.Id, "user-access-token", d.FacebookUserAccessToken);

            // A missing stream key becomes "", while missing tokens stay null.
            d.StreamKey = _secrets.Get(SecretKey(d.Id, "stream-key")) ?? "";
            d.AccessToken = _secrets.Get(SecretKey(d.Id, "page-access-token"));
            d.RefreshToken = _secrets.Get(SecretKey(d.Id, "refresh-token"));
            d.FacebookUserAccessToken = _secrets.Get(SecretKey(d.Id, "user-access-token"));
        }
        // Rewriting the file removes the plaintext secrets that were just moved, so they are not
        // moved again on every load.
        if (migrated) Save(list);
        return list;
    }

    private bool Move(Guid id, string kind, string? value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        _secrets.Set(SecretKey(id, kind), value);
        return true;
    }

    /// <summary>
    /// Secrets are stored before the JSON is written. Any null or empty secret field deletes the
    /// stored entry, so clearing a field in memory and saving erases that secret.
    /// </summary>
    public void Save(IReadOnlyList<StreamingDestination> list)
    {
        foreach (var d in list)
        {
            SetOrRemove(d.Id, "stream-key", d.StreamKey);
            SetOrRemove(d.Id, "page-access-token", d.AccessToken);
            SetOrRemove(d.Id, "refresh-token", d.RefreshToken);
            SetOrRemove(d.Id, "user-access-token", d.FacebookUserAccessToken);
        }

        var root = new JsonArray();
        foreach (var d in list) root.Add(Encode(d));

        // A bare file name has no directory part, so "." is used instead.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
        // Write-then-rename so a crash mid-save can't leave a half-written data.json.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
        // The overwrite flag lets the rename replace an existing data.json.
        File.Move(tmp, _path, true);
    }

    /// <summary>
    /// The JSON file is not touched here, so the destination stays listed until Save is called with
    /// a list that leaves it out.
    /// </summary>
    public void Remove(StreamingDestination d)
    {
        foreach (var kind in new[] { "stream-key", "page-access-token", "refresh-token", "user-access-token" })
            _secrets.Remove(SecretKey(d.Id, kind));
    }

    private void SetOrRemove(Guid id, string kind, string? value)
    {
        if (string.IsNullOrEmpty(value)) _secrets.Remove(SecretKey(id, kind));
        else _secrets.Set(SecretKey(id, kind), value);
    }

    private static JsonObject Encode(StreamingDestination d)
    {
        var o = new JsonObject
        {
            ["id"] = d.Id.ToString("D").ToUpperInvariant(),
            ["name"] = d.Name,
            ["platform"] = StreamingPlatforms.Raw(d.Platform),
            ["rtmpURL"] = d.RtmpUrl,
            ["streamKey"] = "",
            ["isEnabled"] = d.IsEnabled,
        };
        // The expiry is stored as seconds since Reference, in UTC. For example, 2001-01-02 00:00
        // UTC is written as 86400.
        if (d.TokenExpiry is { } tokenExpiry)
            o["tokenExpiry"] = (tokenExpiry.ToUniversalTime() - Reference).TotalSeconds;
        if (d.AccountName is not null) o["accountName"] = d.AccountName;
        if (d.AccountId is not null) o["accountId"] = d.AccountId;
        if (d.YouTubeBroadcastId is not null) o["youtubeBroadcastId"] = d.YouTubeBroadcastId;
        if (d.YouTubeStreamId is not null) o["youtubeStreamId"] = d.YouTubeStreamId;
        if (d.FacebookLiveVideoId is not null) o["facebookLiveVideoId"] = d.FacebookLiveVideoId;
        if (d.StoredVisibility is { } visibility)
            o["storedVisibility"] = visibility == BroadcastVisibility.Public ? "Public" : "Private";
        if (d.YouTubeUsesOAuth is { } usesOAuth) o["youtubeUsesOAuth"] = usesOAuth;
        if (d.StoredProgramme is { } programme)
            o["storedProgramme"] = programme == ProgrammeTarget.Portrait ? "portrait" : "landscape";
        return o;
    }

    /// <summary>
    /// This is the epoch for tokenExpiry, and it is shared by Encode and Decode.
    /// </summary>
    private static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static StreamingDestination? Decode(JsonObject o)
    {
        // S returns null both for a missing key and for a value that is not a string.
        string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        var platform = StreamingPlatforms.FromRaw(S("platform"));
        if (platform is null || !Guid.TryParse(S("id"), out var id)) return null;

        // A missing isEnabled defaults to true. Unrecognised visibility or programme strings, and
        // a non-bool youtubeUsesOAuth, become null.
        var d = new StreamingDestination
        {
            Id = id,
            Name = S("name") ?? "",
            Platform = platform.Value,
            RtmpUrl = S("rtmpURL") ?? "",
            StreamKey = S("streamKey") ?? "",
            IsEnabled = o["isEnabled"] is JsonValue v && v.TryGetValue<bool>(out var e) ? e : true,
            AccessToken = S("accessToken"),
            RefreshToken = S("refreshToken"),
            FacebookUserAccessToken = S("facebookUserAccessToken"),
            AccountName = S("accountName"),
            AccountId = S("accountId"),
            YouTubeBroadcastId = S("youtubeBroadcastId"),
            YouTubeStreamId = S("youtubeStreamId"),
            FacebookLiveVideoId = S("facebookLiveVideoId"),
            StoredVisibility = S("storedVisibility") switch { "Public" => BroadcastVisibility.Public, "Private" => BroadcastVisibility.Private, _ => null },
            YouTubeUsesOAuth = o["youtubeUsesOAuth"] is JsonValue ov && ov.TryGetValue<bool>(out var b) ? b : null,
            StoredProgramme = S("storedProgramme") switch { "portrait" => ProgrammeTarget.Portrait, "landscape" => ProgrammeTarget.Landscape, _ => null },
        };
        // A missing or empty rtmpURL is replaced by the platform's default URL.
        if (d.RtmpUrl.Length == 0) d.RtmpUrl = StreamingPlatforms.DefaultRtmpUrl(d.Platform);
        // Adding the seconds to Reference gives a DateTime of kind Utc. A missing or non-numeric
        // value leaves TokenExpiry unset.
        if (o["tokenExpiry"] is JsonValue tv && tv.TryGetValue<double>(out var secs))
            d.TokenExpiry = Reference.AddSeconds(secs);
        return d;
    }
}
