namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>
/// The effects of a chain, in chain order. The value indexes
/// <see cref="EffectChainViewModel.Effects"/>, so the two must keep the same order.
/// </summary>
public enum ChainEffect
{
    LowCut,
    NoiseGate,
    Compressor,
    DeEsser,
    Presence,
    Limiter,
    Reverb,
    EchoCancel,
}

/// <summary>What a change line's fix button does.</summary>
public enum ChangeActionKind
{
    None,
    ShowEffect,
    GoToGain,
}

/// <summary>The chain node of a mixer row: no effects, effects running, or effects bypassed.</summary>
public enum FxNodeState
{
    Empty,
    Active,
    Bypassed,
}

/// <summary>How signal is flowing through a mixer row, meter or destination.</summary>
public enum RowFlowState
{
    Normal,
    Muted,
    Caution,
    Quiet,
    Live,
    Flowing,
    Idle,
}

/// <summary>Where the mix goes: the recording, the stream, or this PC's speakers.</summary>
public enum DestinationKind
{
    Recording,
    Stream,
    ThisPc,
}

/// <summary>What a mixer row stands for.</summary>
public enum AudioRowKind
{
    HardwareInput,
    NamedInput,
    NdiCamera,
    CompanionCamera,
    LocalCamera,
    AppAudio,
    VideoOverlay,
}

/// <summary>The one-click fix an air check offers; None offers no button.</summary>
public enum AirCheckAction
{
    None,
    Unmute,
    UnmuteMix,
    Restart,
    BringItUp,
    RaiseInput,
    MuteAll,
}

/// <summary>The volume knob's ring colour, as a palette key the view resolves.</summary>
public enum KnobArcColor
{
    Success,
    Warning,
    Live,
}

/// <summary>What the walkie button shows.</summary>
public enum WalkieVisual
{
    Idle,
    Receiving,
    Transmitting,
}
