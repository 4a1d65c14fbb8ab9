namespace PelvaLia.Core.ViewModels.Audio;

using PelvaLia.Core.Audio;

/// <summary>
/// One thing you can apply a chain effect to. The main mixer is a target; so is each
/// virtual device.
/// </summary>
public interface IChainTarget
{
    /// <summary>What to show as the target's title.</summary>
    string Title { get; }

    // The target's own description text.
    string Description { get; }

    // The chain profile the editor edits and mirrors.
    DeviceAudioProfile Profile { get; }

    // The chain master switch as the editor should think of it.
    bool ChainOn { get; }

    /// <summary>
    /// Every target must implement this flag. IsMainMix is separate and defaults to false, so only
    /// the main-mix target needs to override it.
    /// </summary>
    bool IsPrimary { get; }

    /// <summary>Store the profile and the master switch wherever this target keeps
    /// them.</summary>
    void Save(DeviceAudioProfile profile, bool chainOn);

    /// <summary>True only for the main-mix target.</summary>
    bool IsMainMix => false;
}
