using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz;

/// <summary>The pack a movement belongs to; sections are listed in this order.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementPack>))]
public enum MovementPack { Base, Church, Creators, Movie, Family }

/// <summary>What a movement does; see <see cref="MovementEnumInfo.DisplayName(MovementShape)"/>.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementShape>))]
public enum MovementShape
{
    Recall,
    Crawl,
    Traverse,
    Hold,
    DollyZoom,
    CrashZoom,
    /// <summary>A lens-only focus move, kept at least a second long when trimmed.</summary>
    Autofocus,
    /// <summary>A one-shot move that returns to neutral at its end, kept at least a second long when trimmed.</summary>
    OneShotNeutralAtEnd,
}

/// <summary>The axis a crawl moves along.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementAxis>))]
public enum MovementAxis { Pan, Tilt, Zoom }

/// <summary>The fields the movement editor shows, per shape.</summary>
public enum MovementField
{
    TargetPreset,
    FromPreset,
    ToPreset,
    StartPreset,
    EndPreset,
    FocusMode,
    WhiteBalance,
    Exposure,
    Axis,
    Direction,
    Speed,
    Seconds,
    PreRollSeconds,
    DwellSeconds,
    Returns,
    DollyMode,
    DollyDirection,
    DollyStrength,
    PunchAmount,
    PunchSeconds,
    RunsWith,
}

/// <summary>Whether a push or pull drives the zoom motor or a crop of the picture.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementRunsWith>))]
public enum MovementRunsWith { Motor, Digital }

/// <summary>What a movement does with focus while it runs.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementFocusMode>))]
public enum MovementFocusMode { Auto, Hold }

/// <summary>What a movement does with white balance while it runs.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementWhiteBalanceMode>))]
public enum MovementWhiteBalanceMode { Auto, Lock }

/// <summary>What a movement does with exposure: only a return to auto.</summary>
[JsonConverter(typeof(CamelEnumConverter<MovementExposureMode>))]
public enum MovementExposureMode { Auto }

/// <summary>How a dolly zoom is made: unset picks per camera.</summary>
[JsonConverter(typeof(CamelEnumConverter<DollyZoomMode>))]
public enum DollyZoomMode
{
    /// <summary>Automatic: camera moves on a companion phone, camera stays elsewhere.</summary>
    Unset,
    /// <summary>The camera moves and the lens holds the subject's size.</summary>
    Real,
    /// <summary>The camera stays and the background is scaled behind the cut-out subject.</summary>
    Simulated,
}

/// <summary>Which way the background goes in a dolly zoom.</summary>
[JsonConverter(typeof(CamelEnumConverter<DollyZoomDirection>))]
public enum DollyZoomDirection
{
    /// <summary>Stretches away: the room shrinks behind the subject.</summary>
    Push,
    /// <summary>Rushes in: the room grows behind the subject.</summary>
    RushIn,
}

/// <summary>Whether a camera can run a movement, and how fully.</summary>
public enum MovementAvailability { Full, Degraded, Unavailable }

/// <summary>An axis a capability probe measures.</summary>
public enum PtzAxis { Pan, Tilt, Zoom }

/// <summary>How one calibration stage went.</summary>
[JsonConverter(typeof(CamelEnumConverter<CalibrationOutcome>))]
public enum CalibrationOutcome { Pending, Running, Passed, Limited, Skipped, Failed }

/// <summary>Why a capability probe would not run or stopped.</summary>
public enum ProbeFailure { OnAir, NotPtz, NoVideo, Cancelled, TimedOut }

/// <summary>What a settle armer makes of the latest sample.</summary>
public enum SettleOutcome { Waiting, Cut, TimedOut }

/// <summary>What a cinematic motion does once it reaches its end.</summary>
public enum CinematicCompletion { SwitchAway, LoopReverse, LoopRestart }

/// <summary>Where a cinematic motion run is.</summary>
public enum CinematicPhase { SettlingAtStart, Travelling, Pausing }

/// <summary>What a cinematic motion does after its pause.</summary>
public enum CinematicThen { CutAway, ReverseToStart, ReverseToEnd, Restart }

/// <summary>A camera's cinematic motion run, as the player shows it.</summary>
/// <param name="StartedAt">When this phase began, on the PTZ clock.</param>
/// <param name="ExpectedSeconds">How long a trip is meant to take; 0 outside a trip.</param>
/// <param name="EndTime">When a pause ends; unset outside a pause.</param>
public sealed record CinematicStatus(
    CinematicPhase Phase,
    bool ToEnd,
    TimeSpan StartedAt,
    double ExpectedSeconds,
    TimeSpan EndTime,
    CinematicThen Then,
    CinematicMotionConfig Motion);

/// <summary>A movement running on a camera: when it ends, and how to stop it.</summary>
public sealed class MovementState(TimeSpan endsAt, string? movementId, bool isDigital)
{
    public TimeSpan EndsAt { get; set; } = endsAt;
    /// <summary>The movement, or null for an arm's preparation.</summary>
    public string? MovementId { get; } = movementId;
    /// <summary>Whether it moves a crop rather than the lens.</summary>
    public bool IsDigital { get; } = isDigital;
    public CancellationTokenSource Cts { get; init; } = new();
    public bool Cancelled { get; set; }
}

/// <summary>A movement armed on a camera, waiting for its cut or its cue.</summary>
public sealed record ArmedMovement(
    Guid Id,
    string MovementId,
    Guid SourceId,
    MovementTiming Timing,
    TimeSpan ArmedAt,
    bool IsPrepared,
    double? TrimmedSeconds,
    bool RunsDigitally);

/// <summary>The OBSBOT heads the PTZ engine knows.</summary>
public enum ObsbotModel { Tail2, TailAir }

/// <summary>The OBSBOT Tail 2's auto-zoom framings; the value is the byte sent.</summary>
public enum ObsbotAutoZoom
{
    None = 0,
    CloseUp = 1,
    HalfBody = 2,
    AboveTheKnees = 3,
    NineHeadPortrait = 4,
    FullBody = 5,
    LongShot1 = 6,
    LongShot2 = 7,
}

/// <summary>How a camera is controlled; stored by <see cref="PtzProtocolInfo.RawValue"/>.</summary>
public enum PtzProtocol { Ndi, ViscaTcp, ViscaUdp, HttpCgi, Rs232, Onvif, PelcoD, Uvc }
