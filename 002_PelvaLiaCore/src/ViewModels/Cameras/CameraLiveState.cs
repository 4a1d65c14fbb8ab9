using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>One camera row's live snapshot - everything the camera rack card needs that doesn't
/// live on the <c>Studio</c> engine itself. Supplied by an
/// <see cref="ICameraLiveState"/> implementation.</summary>
public sealed record CameraSourceInfo(
    Guid Id,
    string SourceName,
    CameraSourceType Type,
    bool IsConnected,
    bool IsPtzCapable = false,
    bool IsVirtualPtz = false,
    bool IsGraphicContent = false,
    bool IsCompanion = false,
    bool AlwaysAvailable = false,
    bool IsMonitorOnly = false,
    bool IsPortraitMode = false,
    bool HasFrame = true,
    double Fps = 0,
    double MinimumFps = 0,
    double? QualityScore = null,
    int? OpticalScore = null,
    double? ZoomRatio = null,
    string? PtzZoomText = null,
    string? HealthReason = null,
    bool IsMuted = false,
    string? LensLabel = null,
    string? DeviceName = null,
    bool IsRunning = false);

/// <summary>Who is on Program, which camera an override is forcing, which On-Deck camera is
/// counting down, and whether a PTZ move is in flight - the signals the rack card shows.</summary>
public sealed record CameraProgramState(
    IReadOnlySet<Guid> OnProgram,
    Guid? OverrideSourceId = null,
    IReadOnlyDictionary<Guid, double>? OnDeckCountdown = null,
    bool PtzMoving = false);

/// <summary>An <see cref="ICameraLiveState"/> with no cameras and nothing on Program; it has no
/// shortcut labels and never raises <see cref="Changed"/>.</summary>
public sealed class NullCameraLiveState : ICameraLiveState
{
    /// <summary>
    /// One shared instance serves every caller that needs an empty source.
    /// </summary>
    public static readonly NullCameraLiveState Instance = new();

    public IReadOnlyList<CameraSourceInfo> Sources { get; } = Array.Empty<CameraSourceInfo>();

    /// <summary>
    /// Program gets an empty set rather than null, so on-air checks simply find nothing; override
    /// and countdown stay null.
    /// </summary>
    public CameraProgramState Program { get; } = new(new HashSet<Guid>());

    public string? ShortcutLabel(Guid id) => null;

    /// <summary>
    /// The accessors discard every handler, so subscribing and unsubscribing do nothing and this
    /// object keeps no subscriber alive.
    /// </summary>
    public event Action? Changed { add { } remove { } }
}
