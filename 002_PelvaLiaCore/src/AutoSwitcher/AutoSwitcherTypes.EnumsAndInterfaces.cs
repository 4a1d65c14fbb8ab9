/*
 * Holds the shared enums and service contracts for the auto-switcher: selection modes, filter
 * reasons, director styles, speakers and models, zone tiers and readiness. The interfaces cover a
 * message client, director control, a random source, zone thumbnail rendering and choreography
 * listings. The client and director-control methods exchange System.Text.Json JsonObject values
 * rather than typed models, so callers read the results as JSON nodes.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.AutoSwitcher;

public enum AutoSwitcherNoGoodCameraAction
{
    ShowDefaultScreen,
    FreezeLastCamera,
    Black,
    FreezeWideShot,
}

public enum AutoSwitcherSelectionMode
{
    EqualProbability,
    WeightedByPercentage,
    InverseWeighting,
}

public enum AwarenessKind
{
    Zone,
    Gap,
    Music,
}

public enum ConcertMicChannel
{
    Left,
    Right,
    Both,
}

public enum DirectorModel
{
    Opus5,
    Sonnet5,
    Haiku45,
}

public enum DirectorSpeaker
{
    Operator,
    Director,
    Action,
    Failure,
}

public enum DirectorStyle
{
    Sermons,
    Anchor,
    Conversational,
    Reactor,
    Cinematic,
    Patient,
    Pulse,
    Vibe,
    Anthem,
    Lead,
    Crowd,
}

public enum DirectorStyleCategory
{
    Talks,
    Concerts,
}

public enum EnergyLevel
{
    Low,
    Mid,
    High,
}

public enum FilterReasonKind
{
    Unassigned,
    GraphicContent,
    NoFrames,
    DarkFeed,
    LowFps,
    EmptyZone,
    CompanionNotShooting,
    ZeroPercentGroup,
    StaticVisuals,
    PtzHover,
    ReachScan,
    Muted,
    Stale,
    CameraMoving,
    SportsRule,
    LateFrames,
    LowFpsRecovering,
    RecordingRequired,
}

public enum HealthLevel
{
    Green,
    Amber,
    Red,
}

public interface IAnthropicClient
{
    /// <summary>
    /// The body and API key are separate arguments, and the timeout is given apart from the
    /// cancellation token, which defaults to none.
    /// </summary>
    Task<JsonObject> CreateMessageAsync(JsonObject body, string apiKey, TimeSpan timeout, CancellationToken ct = default);
}

public interface IChoreographyRig
{
    IReadOnlyList<CameraChoreography.CameraInfo> Cameras();
    IReadOnlyList<CameraChoreography.MovementInfo> Movements();
}

public interface IDirectorControl
{
    bool HasActiveSession { get; }
    double MaxSessionSeconds { get; }
    Task<JsonObject> RequestLocalSessionAsync(string client, string reason, double seconds);
    Task<JsonObject> ExecuteLocalAsync(string method, JsonObject parameters, string token);
    Task<JsonObject> SnapshotAsync();
}

public interface IRandomSource
{
    int NextInt(int upperExclusive);
    double NextUnit();
}

public interface IZoneThumbnailRenderer
{
    byte[] RenderJpeg(PelvaLia.Core.Cameras.BgraFrame frame, StageZone zone, int width, int height, ZoneThumbnailStyle style);
}

/// <summary>
/// There is no GroupC member: GroupD is the third value, numerically 2, so casts from integers must
/// use 0, 1 and 2.
/// </summary>
public enum PercentageGroup
{
    GroupA,
    GroupB,
    GroupD,
}

/// <summary>
/// StyleCompound and Compound differ only in letter case, so a case-sensitive comparison keeps them
/// apart but a case-insensitive one would not.
/// </summary>
public static class RandomModeRaw
{
    public const string TargetedGroupMix = "Targeted Group Mix";
    public const string Legacy = "Legacy";
    public const string Compound = "Compound";
    public const string DurationOnly = "Duration Only";
    public const string StyleCompound = "compound";
}

public enum StageReadiness
{
    Empty,
    Approaching,
    Settled,
}

public enum StageZoneBadge
{
    Face,
    Person,
    Motion,
    Empty,
}

public enum SubjectCandidateRank
{
    OnAir,
    Moving,
    Available,
}

public enum TalkerPriority
{
    Follow,
    Prefer,
    Off,
}

/// <summary>
/// Unknown is 0 and the tiers run from Empty (1) to Face (4), so numeric comparisons order them
/// that way. For example, a tier greater than or equal to Person matches Person and Face.
/// </summary>
public enum ZoneTier
{
    Unknown,
    Empty,
    Motion,
    Person,
    Face,
}
