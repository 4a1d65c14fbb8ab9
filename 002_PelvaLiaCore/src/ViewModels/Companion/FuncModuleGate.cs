using System;
using PelvaLia.Core.Companion.Master;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>A delegate-backed <see cref="ICompanionModuleGate"/>. Kept as a tiny adapter, so the seam stays
/// testable with a fake.</summary>
public sealed class FuncModuleGate : ICompanionModuleGate
{
    /// <summary>
    /// Called on every check rather than once at construction, so a module unlocked later passes
    /// the very next check.
    /// </summary>
    private readonly Func<string, bool> _isUnlocked;

    /// <param name="isUnlocked">module id to unlocked as evaluated now. Re-called on every check;
    /// the caller decides whether to cache.</param>
    public FuncModuleGate(Func<string, bool> isUnlocked) => _isUnlocked = isUnlocked;

    /// <inheritdoc/>
    public bool IsUnlocked(string moduleId) => _isUnlocked(moduleId);
}
