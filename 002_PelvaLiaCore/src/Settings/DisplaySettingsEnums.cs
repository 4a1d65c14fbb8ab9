namespace PelvaLia.Core.Settings;

/// <summary>What the Default Screen shows when no camera is live.</summary>
public enum DefaultScreenMediaType
{
    None,
    Image,
    Video,
}

/// <summary>How the auto switcher handles a stage-zone call on the camera that is on air.</summary>
public enum LiveZoneCallBehavior
{
    MoveOnAir,
    CutAwayAndBack,
    SlowMoveOnAir,
}

/// <summary>How the auto switcher's random mode picks the next camera and how long it holds.</summary>
public enum RandomModeType
{
    DurationOnly,
    TargetedGroupMix,
    Legacy,
    Compound,
}

/// <summary>The app's colour scheme; Automatic follows the system.</summary>
public enum ThemeAppearance
{
    Dark,
    Day,
    Automatic,
}

/// <summary>Where the shell puts its side columns.</summary>
public enum LayoutOption
{
    Default,
    Mirrored,
    Extended,
}
