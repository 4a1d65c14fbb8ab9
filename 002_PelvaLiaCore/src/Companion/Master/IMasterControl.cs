namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Handler-to-coordinator outbox for push messages that are not a direct
/// response to the link's current handler call.
/// </summary>
public interface IMasterControl
{
    /// <summary>
    /// All three are keyed by device id, not by link id.
    /// </summary>
    void GiveMasterControl(Guid deviceId);
    void SendMasterModeRejected(Guid deviceId, string reason);
    void OnMasterModeRemoved(Guid deviceId);
}
