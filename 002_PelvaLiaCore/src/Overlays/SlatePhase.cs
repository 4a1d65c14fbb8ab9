namespace PelvaLia.Core.Overlays;

/// <summary>Where the cinematic slate is in its show, clap, hide cycle
/// (<see cref="Creators.Slate"/> holds the transitions).</summary>
public enum SlatePhase
{
    /// <summary>Not on screen.</summary>
    Hidden,
    /// <summary>On screen with the sticks open, ready to clap.</summary>
    Open,
    /// <summary>Clapped: the sync point is recorded and the sticks are shut.</summary>
    Clapped,
}
