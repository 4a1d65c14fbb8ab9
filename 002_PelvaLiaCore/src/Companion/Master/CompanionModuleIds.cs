namespace PelvaLia.Core.Companion.Master;

/// <summary>Fixed string ids for the companion-only modules. Append-only; never renumber — these
/// strings are persisted, so they must stay stable across releases once shipped.</summary>
public static class CompanionModuleIds
{
    /// <summary>Ministry (Look Presenter) module id.</summary>
    public const string Ministry = "ministry";

    /// <summary>SnapPresenter module id.</summary>
    public const string SnapPresenter = "snapPresenter";

    /// <summary>Music Awareness module id.</summary>
    public const string MusicAwareness = "musicAwareness";

    /// <summary>Teleprompter module id.</summary>
    public const string Teleprompter = "teleprompter";

    /// <summary>Stage Direction module id.</summary>
    public const string StageDirection = "stageDirection";

    /// <summary>Camera Placement module id.</summary>
    public const string CameraPlacement = "cameraPlacement";

    /// <summary>Virtual Creator Effect Editor module id.</summary>
    public const string CreatorEffects = "creatorEffects";

    /// <summary>Take Review module id.</summary>
    public const string TakeReview = "takeReview";

    /// <summary>ISO Recording module id.</summary>
    public const string IsoRecording = "isoRecording";

    /// <summary>Cinematic Motion module id.</summary>
    public const string CinematicMotion = "cinematicMotion";

    /// <summary>Sports Replay module id.</summary>
    public const string SportsReplay = "sportsReplay";

    /// <summary>Sports Scoreboard module id.</summary>
    public const string SportsScoreboard = "sportsScoreboard";

    /// <summary>Commercial Break module id.</summary>
    public const string CommercialBreak = "commercialBreak";

    /// <summary>Remote Guests module id.</summary>
    public const string RemoteGuests = "remoteGuests";

    /// <summary>The module ids that make up the Creators group.</summary>
    public static readonly IReadOnlyList<string> Creators =
    [
        Teleprompter,
        StageDirection,
        RemoteGuests,
        CameraPlacement,
        CreatorEffects,
    ];
}
