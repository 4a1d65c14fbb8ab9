namespace PelvaLia.Core.Companion.Master;

/// <summary>Reads only the requested module; never returns a module list.</summary>
public interface ICompanionModuleGate
{
    /// <summary>
    /// Takes the same string module id as ICommandDeckStudio.IsModuleUnlocked.
    /// </summary>
    bool IsUnlocked(string moduleId);
}
