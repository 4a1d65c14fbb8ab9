namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// The parts of the studio's public Command Deck surface the snapshot builder
/// reads.
/// </summary>
public interface ICommandDeckStudio
{
    IReadOnlyList<(Guid Id, string Name)> Cameras();
    IReadOnlyList<(Guid Id, string Name)> Scenes();
    IReadOnlyList<(Guid Id, string Name)> Overlays();
    bool IsModuleUnlocked(string moduleId);
    Guid? LiveSourceId { get; }
    string ZoneLabel(Guid sourceId, Guid zoneId);
    /// <summary>
    /// Reads return bool?, so a kind may have no value. SetAwareness only takes a definite bool.
    /// </summary>
    bool? Awareness(string kind);
    IReadOnlyList<int> GroupMix();
    void SetAwareness(string kind, bool enabled);
    void SetGroupMix(string group, int percentage);
}
