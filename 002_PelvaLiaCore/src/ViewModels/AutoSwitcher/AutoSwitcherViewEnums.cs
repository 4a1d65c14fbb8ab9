namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>Where one camera stands in the auto switcher's review.</summary>
public enum ReviewState
{
    Waiting,
    OnAir,
    SelectedNoFrames,
    OnDeck,
    Eligible,
    NotEligible,
}

/// <summary>Cut timing: a fixed interval, or a random one within a range.</summary>
public enum TimingMode
{
    Fixed,
    Range,
}

/// <summary>Where a level-meter segment sits on the scale.</summary>
public enum MeterZone
{
    Green,
    Yellow,
    Red,
}
