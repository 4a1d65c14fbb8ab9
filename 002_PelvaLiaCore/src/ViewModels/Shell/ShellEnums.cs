namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>Why the app wants the person back; a setting asks more gently than a live problem.</summary>
public enum AttentionKind
{
    /// <summary>A setting needs a look.</summary>
    Setting,
    /// <summary>Something on air or recording needs the operator.</summary>
    Problem,
}

/// <summary>How the taskbar button flashes for an <see cref="AttentionDecision"/>.</summary>
public enum TaskbarFlash
{
    None,
    Once,
    /// <summary>Until the window comes to the front.</summary>
    Persistent,
}

/// <summary>The answer to the duplicate-instance alert.</summary>
public enum DuplicateChoice
{
    QuitOther,
    QuitThis,
    RunBoth,
}

/// <summary>What a <see cref="MenuEntry"/> is.</summary>
public enum MenuKind
{
    /// <summary>A leaf that runs its route.</summary>
    Item,
    /// <summary>A route run without a menu of its own, such as a shortcut.</summary>
    Command,
    /// <summary>A leaf with a check mark that mirrors its state.</summary>
    Toggle,
    Checkbox,
    /// <summary>One of a group, named by <see cref="MenuEntry.Group"/>.</summary>
    Radio,
    Separator,
    /// <summary>A disabled caption.</summary>
    Header,
    /// <summary>Filled at open time from <see cref="DynamicMenuRegistry"/>.</summary>
    Dynamic,
    /// <summary>The interface language list.</summary>
    Languages,
    Submenu,
}

/// <summary>What the program monitor shows; see <see cref="ProgramViewStates"/>.</summary>
public enum ProgramViewKind
{
    Live,
    PreviewOff,
    DefaultScreenMedia,
    DefaultScreenBlack,
    NoScenes,
    ClickPlay,
    /// <summary>Before the first decision: nothing has been shown yet.</summary>
    NoTransmission,
}

/// <summary>A settings pane's readiness, in the order panes are ranked by it.</summary>
public enum SettingsStatus
{
    NeedsSetup,
    Ready,
    Optional,
}

/// <summary>A horizontal edge of the shell.</summary>
public enum Side
{
    Left,
    Right,
}
