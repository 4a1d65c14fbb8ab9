namespace PelvaLia.Core.Creators;

/// <summary>What the creator is doing, as Auto-Direct reads it; each state has its own scene.
/// Order matters: the panel shows the states up to <see cref="Talking"/> first (Demo and
/// Talking are the two every setup needs) and the rest under "more".</summary>
public enum AutoDirectState
{
    Demo,
    Talking,
    Video,
    Slides,
    Reading,
    Show,
    Away,
}

/// <summary>Which slate card a run shows: the head card at the start of a take or the
/// tail card before the file closes.</summary>
public enum CinematicSlateKind
{
    Head,
    Tail,
}

/// <summary>What one composed slate frame is: nothing, the card itself, or the white
/// clap flash.</summary>
public enum CinematicSlateFrameKind
{
    None,
    Card,
    Flash,
}

/// <summary>Where to look, left to right, to find a camera from where you stand.</summary>
public enum GlanceDirection
{
    StraightAhead,
    SlightLeft,
    Left,
    HardLeft,
    SlightRight,
    Right,
    HardRight,
    Behind,
}

/// <summary>Whether a camera sits above, level with or below the eye line.</summary>
public enum GlanceElevation
{
    Level,
    Above,
    Below,
}

/// <summary>The on-device model features a summary request can be for.</summary>
public enum IntelligenceFeature
{
}

/// <summary>Which pack's box an action card sits in.</summary>
public enum PackActionGroup
{
    Sports,
    Creators,
    Ministry,
}

/// <summary>Which overlays an overlay picker offers.</summary>
public enum PackOverlayFilter
{
    Any,
    LowerThird,
    Countdown,
}

/// <summary>How the prompter is moving through the script right now.</summary>
public enum PrompterAdvance
{
    /// <summary>Not running, or nothing loaded.</summary>
    Idle,
    /// <summary>Following the reader's speech.</summary>
    Listening,
    /// <summary>Following speech, but nothing has matched for a while.</summary>
    OffScript,
    /// <summary>Held by the operator.</summary>
    Held,
    /// <summary>Scrolling at a fixed pace.</summary>
    Manual,
}

/// <summary>The prompter's keyboard commands, as the window maps its keys.</summary>
public enum PrompterKey
{
    Hold,
    Faster,
    Slower,
    Back,
    Forward,
    Top,
    /// <summary>Show or hide the window's own controls; the engine does not use it.</summary>
    Chrome,
}

/// <summary>The glass the prompter screen is read through; the first is the default.</summary>
public enum PrompterRig
{
    Flat,
    Beamsplitter,
    BeamsplitterInverted,
    Custom,
}

/// <summary>Where a prompted take is; Idle is the default.</summary>
public enum PrompterTakeState
{
    Idle,
    CountingDown,
    Recording,
}

/// <summary>How a word of the current sentence is drawn against the speech position.</summary>
public enum WordHighlight
{
    Upcoming,
    Current,
    Spoken,
}
