namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// The tabs of the camera detail pane. Member names are stored lowercased and used as title
/// localization keys (see <see cref="CameraPaneTabs"/>).
/// </summary>
public enum CameraPaneTab
{
    Live,
    Movement,
    Picture,
    Phone,
}

/// <summary>
/// The actions a camera tile's speed dial can offer. Declaration order is the default order
/// (<see cref="CameraSpeedDial.DefaultOrder"/>).
/// </summary>
public enum CameraTileAction
{
    OnAir,
    CameraActions,
    Capture,
    Mute,
    PtzPad,
    CameraSettings,
    NextZone,
    StageZone,
    GraphicContent,
    PortraitMode,
    LowBandwidth,
    AlwaysAvailable,
    ScoreboardBoxes,
}

/// <summary>The rows of the operator camera strip.</summary>
public enum OperatorCameraRow
{
    Fixed,
    ActivePtz,
    Companion,
    Guests,
}

/// <summary>Which badge a camera tile shows. Normal, the zero value, shows none.</summary>
public enum TileStateKind
{
    Normal,
    Muted,
    Live,
    Override,
    OnDeck,
}
