using System.Text.Json.Serialization;

namespace PelvaLia.Core.ActionSchedule;

/// <summary>
/// A single pending camera action in the schedule. Arming a movement to run at a set
/// time puts one of these in the schedule; when it comes due, the movement, cut or
/// auto-switcher resume it describes is performed.
///
/// Two firing modes share this type, chosen at arm time: <see cref="FireAt"/> is a real
/// wall-clock instant; <see cref="GoLiveOffset"/> holds seconds past go-live and is
/// anchored when broadcast begins so the action fires that many seconds into the actual
/// air run.
///
/// The raw value types for <see cref="PausesAutoSwitcher"/> and
/// <see cref="ResumesAutoSwitcher"/> are nullable for the same reason as
/// <see cref="TrimmedSeconds"/>: an item written before they existed decodes without
/// the keys and must read back as the value it was meant.
/// </summary>
public sealed record ScheduledMovement
{
    /// <summary>The source an auto-switcher action names.</summary>
    public static readonly Guid NoCamera = Guid.Empty;

    /// <summary>
    /// Every new record gets a fresh id, while with-copies keep it, and the controller finds items
    /// by this id across replacements. A decoded entry without the key gets a new id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The saved action to run; <see langword="null"/> when this is a plain camera cut.</summary>
    public string? MovementId { get; init; }

    public Guid SourceId { get; init; }

    /// <summary>Wall-clock instant to fire; meaningful only when <see cref="GoLiveOffset"/> is <see langword="null"/>.</summary>
    public DateTime FireAt { get; init; }

    /// <summary>Seconds after go-live to fire; while <see langword="null"/> the item fires at <see cref="FireAt"/>.</summary>
    public double? GoLiveOffset { get; init; }

    /// <summary>When a zone owns the camera, selecting it means running that zone's layout so its other cameras and a custom Layout preset take effect.</summary>
    public Guid? ZoneId { get; init; }

    /// <summary>True when the cut stops the auto switcher; null means it does not.</summary>
    public bool? PausesAutoSwitcher { get; init; }

    /// <summary>When true this item returns control to the auto switcher instead of moving a camera.</summary>
    public bool? ResumesAutoSwitcher { get; init; }

    /// <summary>Jog trim applied before running, in seconds; reproduces the saved action.</summary>
    public double? TrimmedSeconds { get; init; }

    /// <summary>
    /// These flags are derived and never written to JSON. A resume also has no MovementId, so it is
    /// excluded from cuts.
    /// </summary>
    [JsonIgnore]
    public bool IsCut => MovementId is null && !IsAutoSwitcherResume;

    /// <summary>
    /// Null and false both mean an ordinary item.
    /// </summary>
    [JsonIgnore]
    public bool IsAutoSwitcherResume => ResumesAutoSwitcher == true;

    [JsonIgnore]
    public bool IsAction => MovementId is not null;
}
