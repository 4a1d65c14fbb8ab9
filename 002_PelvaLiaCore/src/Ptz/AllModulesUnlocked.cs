namespace PelvaLia.Core.Ptz;

/// <summary>A module gate that reports every feature module as unlocked.</summary>
public sealed class AllModulesUnlocked : IPtzModuleGate
{
    /// <summary>
    /// Ignores the argument, so every value, even undefined ones, returns true.
    /// </summary>
    public bool IsUnlocked(PtzFeatureModule module) => true;
}
