namespace PelvaLia.Core.Sports;

using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;

/// <summary>
/// One camera start shot's target — C1's `StartShotEntry`. Discriminated union,
/// wire-shaped like Swift: a case in camelCase with the payload as the value:
/// `{"camera":{_0:"A1"}}`, `{"group":{_0:"A"}}`, `"anyReady"`.
/// `AnyReady` is the singleton case.
///
/// JSON unions are the outlier in this codebase: every other record gets the
/// Tolerant field-by-field treatment because their Swift is plain `Codable`.
/// This one needs a converter, because the case-plus-payload shape is not
/// expressible as a record field mapping. Unknown cases are rejected.
/// </summary>
[JsonConverter(typeof(StartShotEntryConverter))]
public sealed record StartShotEntry(
    StartShotKind Kind,
    Guid? CameraId = null,
    string? GroupLetter = null)
{
    /// <summary>
    /// Shared instance: Read returns this same object for "anyReady", so a decoded AnyReady is
    /// reference-equal as well as value-equal to it.
    /// </summary>
    public static readonly StartShotEntry AnyReady = new(StartShotKind.AnyReady);

    /// <summary>
    /// Each factory fills only the field its kind reads. Write and Resolve dereference that field
    /// with `!`, so a Camera entry built without an id throws there.
    /// </summary>
    public static StartShotEntry Camera(Guid id) => new(StartShotKind.Camera, CameraId: id);
    public static StartShotEntry Group(string letter) => new(StartShotKind.Group, GroupLetter: letter);
}

public sealed class StartShotEntryConverter : JsonConverter<StartShotEntry>
{
    public override StartShotEntry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, which leaves the reader past it as a converter
        // must. The document is disposed on return, so every payload is read out before then.
        using var doc = JsonDocument.ParseValue(ref reader);
        var (name, payload) = SwiftEnumPayload.Parse(doc.RootElement);
        return name switch
        {
            "camera" => StartShotEntry.Camera(SwiftEnumPayload.Payload<Guid>(payload, options, 0)),
            "group" => StartShotEntry.Group(SwiftEnumPayload.Payload<string>(payload, options, 0)!),
            "anyReady" => StartShotEntry.AnyReady,
            _ => throw new JsonException($"Unknown start shot case '{name}'"),
        };
    }

    public override void Write(Utf8JsonWriter writer, StartShotEntry value, JsonSerializerOptions options)
    {
        switch (value.Kind)
        {
            // CameraId!.Value throws InvalidOperationException when a Camera entry has no id.
            case StartShotKind.Camera: SwiftEnumPayload.Write(writer, "camera", options, value.CameraId!.Value); break;
            case StartShotKind.Group: SwiftEnumPayload.Write(writer, "group", options, value.GroupLetter!); break;
            // Covers AnyReady and any other kind value, so every entry writes a case the reader
            // accepts.
            default: SwiftEnumPayload.Write(writer, "anyReady", options); break;
        }
    }
}

/// One source's SPORTS tab (`sports_cameras.json`, keyed by the canonical
/// source UUID string per type) and the unified preference the director
/// enforces — mirrors SportsCameraSettings.swift in AppHost.
/// Every group button drives BOTH verdicts:
///   - stoppages: D + C dwell prominent, A/B occasional
///   - free play / non-action fencing: A + B dwell prominent, C/D occasional
/// Everything else stays reachable through the dwell overrun watchdog (hard
/// clamp in the rebuilt dan dwell window), Off/Blocked, and group-wide shot
/// selection. Holding is a separate action-live verdict; everything ELSE
/// (basketball between-play dead balls, fencing around a lamp, Go/Manual) is
/// neutral and keeps normal fairshare.
public sealed class SportsCameraSettings : ITolerant
{
    public bool IsEnabled { get; set; }

    /// AI tracking on while the ball is in play, off again at the whistle —
    /// always through the same driver's mode-aware wrapper (never a raw SetMode).
    public bool ObsbotTrackDuringPlay { get; set; }

    /// Master switch for the per-source start shot below.
    public bool StartShotOnMachineStart { get; set; }

    /// Preferred groups in action-live / stoppage windows. Live play defaults
    /// to A + B, stoppages to C + D; an empty set means no preference.
    public HashSet<string> LivePlayGroups { get; set; } = new() { "A", "B" };
    /// <summary>
    /// Default string comparer: group letters are case-sensitive, so "a" never matches "A".
    /// </summary>
    public HashSet<string> StoppageGroups { get; set; } = new() { "C", "D" };

    /// Hold the current feed through a live lamp (default ON); a lamp event
    /// releases the hold immediately.
    public bool HoldDuringFencingAction { get; set; } = true;

    /// Clamp on a no-lamp fencing hold, measured since the countdown start.
    public double FencingHoldMaxSeconds { get; set; } = 20;
    /// <summary>
    /// Bounds in seconds for FencingHoldMaxSeconds; the default of 20 lies inside them.
    /// </summary>
    public static readonly (double Min, double Max) HoldRange = (3, 60);

    /// Sources the director may retarget the follow crop onto at cuts
    /// (sourceIDs, empty = none).
    public HashSet<Guid> FollowCropSourceIDs { get; set; } = new();

    /// Per-source start shot: "entries tried in order, first UP wins" —
    /// C2's `[StartShotEntry]` per source.
    public Dictionary<string, List<StartShotEntry>> StartShots { get; set; } = new();

    /// <summary>
    /// A sport with no stored key gets a fresh empty list, so adding to the result is not saved.
    /// Resolving that empty list yields no target.
    /// </summary>
    public List<StartShotEntry> StartShot(SportKind sport) =>
        StartShots.TryGetValue(SportsReplaySettings.SportRaw(sport), out var v) ? v : new();

    /// <summary>
    /// Keeps fields this type does not know, so a load-then-save round trip preserves them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static SportsCameraSettings FromJson(JsonElement? e) => TolerantJson.Read<SportsCameraSettings>(e);
    public JsonElement ToJson() => TolerantJson.ToJson(this);
}

/// One source's start-shot answer: a concrete target, or the camera's own
/// always-active path.
/// EntryIndex is the position in the ordered list that actually answered —
/// 0 = primary, 1+ = a fallback. The moment report (C2 handoff) distinguishes
/// fallback fires without re-walking the list. Null when nothing answered.
public sealed record StartShotResolution(Guid? Target, int? EntryIndex)
{
    /// <summary>
    /// `is &gt; 0` is false for both null and 0: only an answer from a later entry counts as a
    /// fallback.
    /// </summary>
    public bool IsFallback => EntryIndex is > 0;
}

/// Shared start-shot answer — the joint decider (machine START) and the
/// settings preview (the ↗ arrow) BOTH call this, so what the preview shows
/// IS what a start would do. Per C2: entries WALK IN ORDER until one
/// produces a target; each entry has its own resolution (camera = ready or
/// nothing — NO in-group/any steal; group = ready best in group → none;
/// any = ready best overall → none). Walk ends with the camera's own
/// always-active path (no target).
public static class StartShotResolver
{
    /// `entries` must already be host-order; this walks them exactly as
    /// given.
    /// `ready` — source ready AND assigned to ≥ 1 enabled scene (an
    /// unassigned source is unplayable).
    public static StartShotResolution Resolve(
        IReadOnlyList<StartShotEntry> entries,
        Func<Guid, bool> ready,
        Func<string, Guid?> bestInGroup,
        Func<Guid?> bestAny)
    {
        // The loop index becomes EntryIndex, so the first entry that yields a target wins and
        // later entries are never asked.
        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            Guid? target = entry.Kind switch
            {
                StartShotKind.Camera => ready(entry.CameraId!.Value) ? entry.CameraId : null,
                StartShotKind.Group => bestInGroup(entry.GroupLetter!) is { } gid && ready(gid) ? gid : null,
                _ => bestAny() is { } aid && ready(aid) ? aid : null,
            };
            if (target is { } t) return new StartShotResolution(t, i);
        }
        // Empty list or no answer: (null, null), which the caller treats as the camera's own
        // always-active path.
        return new StartShotResolution(null, null);
    }
}
