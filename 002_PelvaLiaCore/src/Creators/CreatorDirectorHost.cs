using PelvaLia.Core.AutoSwitcher;

namespace PelvaLia.Core.Creators;

/// <summary>
/// The services a host supplies to the creator director. Defaults cover the signal-free paths,
/// so a host without a pointer/voice/engine service still works.
/// </summary>
public sealed class CreatorDirectorHost
{
    /// <summary>
    /// Required members must be set. The others default to reporting no signal.
    /// </summary>
    public required Func<AutoDirectSettings> Settings { get; init; }
    public required Func<bool> Unlocked { get; init; }
    public required Func<double> Now { get; init; }
    public required Func<IReadOnlyCollection<Guid>> SceneIds { get; init; }
    public required Func<Guid?> ActiveSceneId { get; init; }
    public required Action<Guid> ActivateScene { get; init; }

    /// <summary>Null = no pointer source on this host.</summary>
    public Func<(double X, double Y)?> Pointer { get; init; } = () => null;
    /// <summary>
    /// The default reports no foreground app.
    /// </summary>
    public Func<string?> ForegroundApp { get; init; } = () => null;
    /// <summary>Whether the presentation was just driven by a key or click.</summary>
    public Func<bool> TakeKeyOrClick { get; init; } = () => false;
    /// <summary>
    /// The default reports a level of 0.
    /// </summary>
    public Func<double> SpeechLevel { get; init; } = () => 0;

    /// <summary>Live engine; null = none.</summary>
    public Func<AutoSwitcherEngine?> Engine { get; init; } = () => null;

    /// <summary>
    /// The default does nothing, so callers invoke it without a null check.
    /// </summary>
    public Action Changed { get; init; } = () => { };
}
