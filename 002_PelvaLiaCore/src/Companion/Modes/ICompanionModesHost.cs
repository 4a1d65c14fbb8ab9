/*
 * Per-device host callbacks: pending registration modes, monitor-only toggling and key deletion,
 * plus operator alerts keyed by string.
 */
namespace PelvaLia.Core.Companion.Modes;

public interface ICompanionModesHost
{
    IReadOnlyCollection<CompanionMode> PendingRegistrationModes(Guid deviceId);
    void ApplyMonitorOnly(Guid deviceId, bool monitorOnly);
    void DeleteDeviceKey(Guid deviceId);
    void AlertOperator(string key, string title, string body);
}
