/*
 * Stores each device's list of mode strings, keyed by device id.
 */
namespace PelvaLia.Core.Companion.Modes;

public interface ICompanionModeStore
{
    IReadOnlyList<string> GetStored(Guid deviceId);
    void Store(Guid deviceId, IReadOnlyList<string> modes);
}
