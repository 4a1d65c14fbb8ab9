using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Profiles;

/// <summary>A profile's own view/mix/admin settings. This is a deliberate SUBSET of AppSettings: the
/// camera SKELETON (SourceGroups KEYS, display names, bricks, reverse, backgrounds, enabled) and
/// appearance/window/hotkey prefs are APP-level chrome and live outside the profile entirely. What is
/// stored here round-trips 1:1 with the SwiftUI ProfileSettings member set, in the same camelCase
/// JSON dialect.</summary>
[JsonConverter(typeof(ProfileSettingsJsonConverter))]
public sealed class ProfileSettings
{
    // ---- field inventory ----
    public string LayoutOption { get; set; } = "default";
    public string ScenesViewMode { get; set; } = "list";
    public bool PauseWhenInactive { get; set; }
    public double CrossfadeDuration { get; set; } = 1;
    public Dictionary<string, string> SourceGroups { get; set; } = new();
    public ControlLevel ControlLevel { get; set; } = ControlLevel.Full;
    public bool ControlLevelLocked { get; set; }
    public string? ControlLevelPasscodeHash { get; set; }
    public string? DefaultScreenMediaPath { get; set; }
    public string DefaultScreenMediaType { get; set; } = "none";
    public byte[]? DefaultScreenMediaBookmark { get; set; }
    public bool DefaultScreenVideoMuted { get; set; } = true;
    public bool DefaultScreenVideoLoop { get; set; } = true;
    public string DefaultTransitionType { get; set; } = "crossfade";
    public string? DefaultTransitionColor { get; set; }
    /// <summary>AnyCodable round-trip: the value is preserved byte-for-byte as opaque JSON.</summary>
    public JsonElement? TeleprompterScript { get; set; }
    /// <summary>
    /// These optionals stay null unless the document carries a non-null, valid value. ApplyTo
    /// treats null as "leave the live value".
    /// </summary>
    public Dictionary<string, JsonElement>? PaneLayouts { get; set; }
    public List<string>? CinematicCardOrder { get; set; }
    public MediaLibraryTileSize? MediaLibraryTileSize { get; set; }
    public bool? MediaLibraryNewestFirst { get; set; }
    public List<JsonElement>? SoundPads { get; set; }
    public Dictionary<string, JsonElement>? CompanionCommandDecks { get; set; }
    public List<JsonElement>? CommandDeckPresets { get; set; }

    /// <summary>Unknown keys round-tripped byte-for-byte.</summary>
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>Deep copy (save-snapshot seed).</summary>
    public ProfileSettings Clone()
    {
        var o = SwiftJson.ProfileOptions;
        // The deep copy goes through the JSON form, so a field the converter does not write is not
        // copied. The null-forgiving operator relies on serialization of a non-null object never
        // producing JSON null.
        return JsonSerializer.Deserialize<ProfileSettings>(JsonSerializer.Serialize(this, o), o)!;
    }

    /// <summary>Seed a working ProfileSettings snapshot from LIVE app chrome (the production edit/
    /// save/import callers need this: the "current profile-safe values" the form edits, and the seed
    /// for an imported profile so default comparisons and missing-restore-to-default rules are
    /// relative to what's live).</summary>
    public static ProfileSettings From(AppSettings s) => new()
    {
        LayoutOption = SwiftEnumRaw.Raw(s.LayoutOption),
        ScenesViewMode = SwiftEnumRaw.Raw(s.ScenesViewMode),
        PauseWhenInactive = s.PauseWhenInactive,
        CrossfadeDuration = s.CrossfadeDuration,
        SourceGroups = s.SourceGroups.ToDictionary(p => p.Key.ToString("D").ToUpperInvariant(), p => p.Value.Raw()),
        DefaultScreenMediaPath = s.DefaultScreenMediaPath,
        DefaultScreenMediaType = SwiftEnumRaw.Raw(s.DefaultScreenMediaType),
        DefaultScreenMediaBookmark = s.DefaultScreenMediaBookmark,
        DefaultScreenVideoMuted = s.DefaultScreenVideoMuted,
        DefaultScreenVideoLoop = s.DefaultScreenVideoLoop,
        DefaultTransitionType = SwiftEnumRaw.Raw(s.DefaultTransitionType),
        DefaultTransitionColor = s.DefaultTransitionColor,
        ControlLevel = s.ControlLevel,
        ControlLevelLocked = s.ControlLevelLocked,
        ControlLevelPasscodeHash = s.ControlLevelPasscodeHash,
        PaneLayouts = new(s.PaneLayouts),
        CinematicCardOrder = s.CinematicCardOrder.ToList(),
        MediaLibraryTileSize = s.MediaLibraryTileSize,
        MediaLibraryNewestFirst = s.MediaLibraryNewestFirst,
        SoundPads = ReadPads(s.SportsAudio),
        CompanionCommandDecks = new(s.CompanionCommandDecks),
        CommandDeckPresets = s.CommandDeckPresets.ToList(),
    };

    // sportsAudio is the GENERIC extension-owned JSON bag (the audio-pad migration writes soundPads
    // here) and doubles as the round-trip route for soundPads AnyCodable.
    private static List<JsonElement>? ReadPads(JsonElement? sportsAudio)
        => sportsAudio is { ValueKind: JsonValueKind.Object } o
           && o.TryGetProperty("pads", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(e => e.Clone()).ToList()
            : null;

    /// <summary>Apply this snapshot onto LIVE AppSettings chrome (Activate/apply path — standard apply
    /// rules; presentation-only). isLaunchRestore skips the control-level/lock/passcode keys and the
    /// optional keys after them ("the persisted level is authoritative on reload"), and keeps camera
    /// groups that are already assigned.</summary>
    public void ApplyTo(AppSettings s, bool isLaunchRestore = false)
    {
        // An unrecognised raw string falls back to the default case rather than throwing, so a
        // profile from a newer build still applies.
        s.LayoutOption = SwiftEnumRaw.TryParse<LayoutOption>(LayoutOption, out var lo) ? lo : Settings.LayoutOption.Default;
        s.ScenesViewMode = SwiftEnumRaw.TryParse<ScenesViewMode>(ScenesViewMode, out var vm) ? vm : Settings.ScenesViewMode.List;
        s.PauseWhenInactive = PauseWhenInactive;
        s.CrossfadeDuration = CrossfadeDuration;
        // This merges into the live map and never clears it. Entries whose key is not a GUID or
        // whose value is not a known group are skipped without a warning. On launch restore, a
        // camera that already has a group keeps it.
        foreach (var (k, v) in SourceGroups)
            if (Guid.TryParse(k, out var g)
                && SwiftEnumRaw.TryParse<CameraGroup>(v, out var grp)
                && (!isLaunchRestore || !s.SourceGroups.ContainsKey(g)))
                s.SourceGroups[g] = grp;
        s.DefaultScreenMediaPath = DefaultScreenMediaPath;
        s.DefaultScreenMediaType = SwiftEnumRaw.TryParse<DefaultScreenMediaType>(DefaultScreenMediaType, out var dm) ? dm : Settings.DefaultScreenMediaType.None;
        s.DefaultScreenMediaBookmark = DefaultScreenMediaBookmark;
        s.DefaultScreenVideoMuted = DefaultScreenVideoMuted;
        s.DefaultScreenVideoLoop = DefaultScreenVideoLoop;
        s.DefaultTransitionType = ProgramTransitionTypeInfo.TryParse(DefaultTransitionType, out var dt) ? dt : ProgramTransitionType.Crossfade;
        s.DefaultTransitionColor = DefaultTransitionColor;
        // On launch restore, the control level, lock, passcode hash and every optional key below
        // keep their live values.
        if (isLaunchRestore)
            return;
        s.ControlLevel = ControlLevel;
        s.ControlLevelLocked = ControlLevelLocked;
        s.ControlLevelPasscodeHash = ControlLevelPasscodeHash;
        // A null optional means the profile does not carry that key, so the live value stays.
        // Collections are copied so that later edits to the profile do not alias the live
        // settings.
        if (PaneLayouts is not null) s.PaneLayouts = new(PaneLayouts);
        if (CinematicCardOrder is not null) s.CinematicCardOrder = CinematicCardOrder.ToList();
        if (MediaLibraryTileSize is { } mts) s.MediaLibraryTileSize = mts;
        if (MediaLibraryNewestFirst is { } mlnf) s.MediaLibraryNewestFirst = mlnf;
        if (SoundPads is not null) s.SportsAudio = WithPads(s.SportsAudio, SoundPads);
        if (CompanionCommandDecks is not null) s.CompanionCommandDecks = new(CompanionCommandDecks);
        if (CommandDeckPresets is not null) s.CommandDeckPresets = CommandDeckPresets.ToList();
    }

    // Splice the given pads into the sportsAudio bag, preserving any OTHER sports-audio keys already
    // there.
    private static JsonElement WithPads(JsonElement? sportsAudio, List<JsonElement> pads)
    {
        // Round-tripping through the raw text gives a mutable copy, so the caller's element is
        // never changed. A null or non-object bag is replaced by a new object.
        var obj = sportsAudio is { ValueKind: JsonValueKind.Object } existing
            ? JsonNode.Parse(existing.GetRawText())!.AsObject()
            : new JsonObject();
        var arr = new JsonArray();
        foreach (var p in pads) arr.Add(JsonNode.Parse(p.GetRawText()));
        // Any existing pads value is replaced whole. All other keys in the bag are kept.
        obj["pads"] = arr;
        // The returned element is detached from any document, so it can be stored on AppSettings.
        return JsonSerializer.SerializeToElement(obj);
    }

    // ---- decode (unknown-key capture, bad values defaulted not rejected) ----
    public static ProfileSettings FromElement(JsonElement root, Action<string>? warn = null)
    {
        // The no-op lets callers omit warn while Set and the root check call it unconditionally.
        warn ??= _ => { };
        var o = SwiftJson.ProfileOptions;
        var s = new ProfileSettings();
        // A non-object root yields all defaults, and nothing is captured into UnknownKeys.
        if (root.ValueKind != JsonValueKind.Object)
        {
            warn("Profile settings are not an object; using defaults.");
            return s;
        }
        // simpleMode is ADMIN chrome, so the legacy isSimpleMode key only seeds the profile-CONTROL
        // ceiling when the document carries no controlLevel of its own.
        bool levelSeen = false, legacySimple = false;
        // Key matching is exact and case-sensitive, so "LayoutOption" would not set a field; it
        // lands in UnknownKeys.
        foreach (var p in root.EnumerateObject())
        {
            var v = p.Value;
            switch (p.Name)
            {
                // Bad values default field by field (neighbouring valid fields survive),
                // through the shared Set guard.
                case "layoutOption": Set(v, x => s.LayoutOption = x.GetString()); break; // raw enum string
                case "scenesViewMode": Set(v, x => s.ScenesViewMode = x.GetString()); break;
                case "pauseWhenInactive": Set(v, x => s.PauseWhenInactive = x.GetBoolean()); break;
                case "crossfadeDuration": Set(v, x => s.CrossfadeDuration = x.GetDouble()); break;
                case "sourceGroups": Set(v, x => s.SourceGroups = JsonSerializer.Deserialize<Dictionary<string, string>>(x, o)); break;
                // levelSeen is set only after the deserialize succeeds. A null or bad controlLevel
                // therefore counts as absent, and the legacy flag still applies.
                case "controlLevel": Set(v, x => { s.ControlLevel = JsonSerializer.Deserialize<ControlLevel>(x, o); levelSeen = true; }); break;
                case "isSimpleMode": Set(v, x => legacySimple = x.GetBoolean()); break;
                case "controlLevelLocked": Set(v, x => s.ControlLevelLocked = x.GetBoolean()); break;
                case "controlLevelPasscodeHash": Set(v, x => s.ControlLevelPasscodeHash = x.GetString()); break;
                case "defaultScreenMediaPath": Set(v, x => s.DefaultScreenMediaPath = x.GetString()); break;
                case "defaultScreenMediaType": Set(v, x => s.DefaultScreenMediaType = x.GetString()); break;
                // Invalid base64 throws FormatException, which Set catches, so the bookmark stays
                // null.
                case "defaultScreenMediaBookmark": Set(v, x => s.DefaultScreenMediaBookmark = x.GetBytesFromBase64()); break;
                case "defaultScreenVideoMuted": Set(v, x => s.DefaultScreenVideoMuted = x.GetBoolean()); break;
                case "defaultScreenVideoLoop": Set(v, x => s.DefaultScreenVideoLoop = x.GetBoolean()); break;
                case "defaultTransitionType": Set(v, x => s.DefaultTransitionType = x.GetString()); break;
                case "defaultTransitionColor": Set(v, x => s.DefaultTransitionColor = x.GetString()); break;
                case "teleprompterScript": // AnyCodable — never typed
                    // Cloning detaches the element from the caller's JsonDocument, so it stays
                    // valid after that document is disposed.
                    s.TeleprompterScript = v.Clone();
                    break;
                case "paneLayouts": Set(v, x => s.PaneLayouts = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(x, o)); break;
                case "cinematicCardOrder": Set(v, x => s.CinematicCardOrder = JsonSerializer.Deserialize<List<string>>(x, o)); break;
                case "mediaLibraryTileSize": Set(v, x => s.MediaLibraryTileSize = JsonSerializer.Deserialize<MediaLibraryTileSize>(x, o)); break;
                case "mediaLibraryNewestFirst": Set(v, x => s.MediaLibraryNewestFirst = x.GetBoolean()); break;
                case "soundPads": Set(v, x => s.SoundPads = JsonSerializer.Deserialize<List<JsonElement>>(x, o)); break; // AnyCodable
                case "companionCommandDecks": Set(v, x => s.CompanionCommandDecks = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(x, o)); break;
                case "commandDeckPresets": Set(v, x => s.CommandDeckPresets = JsonSerializer.Deserialize<List<JsonElement>>(x, o)); break;
                default:
                    (s.UnknownKeys ??= new())[p.Name] = v.Clone();
                    break;
            }

            // ---- field setter (a BAD value defaults that field and keeps decoding the rest; a
            // failure NEVER rejects the file). KeyNotFound cannot occur here: only present keys
            // are visited.
            void Set(JsonElement x, Action<JsonElement> set)
            {
                // A JSON null keeps the field's default and raises no warning. teleprompterScript
                // bypasses Set, so a null there is stored as a Null element.
                if (x.ValueKind == JsonValueKind.Null) return;
                try { set(x); }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException)
                {
                    warn($"Profile setting '{p.Name}' has a bad value ({ex.Message}); using its default.");
                }
            }
        }
        // The legacy isSimpleMode flag decides the level only when no usable controlLevel was
        // read. Otherwise the level is forced back to Full, which discards nothing because Full is
        // already the default.
        if (!levelSeen) s.ControlLevel = legacySimple ? ControlLevel.Basic : ControlLevel.Full;
        return s;
    }
}
