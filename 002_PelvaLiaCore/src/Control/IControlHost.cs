/*
 * Callbacks for control events: request arrival and resolution, session and armed changes, audit
 * entries, and listener status with host, port and error.
 */
namespace PelvaLia.Core.Control;

public interface IControlHost
{
    void ControlRequestArrived(PendingControlRequest request);
    void ControlRequestResolved();
    void SessionChanged(ControlGrant grant);
    void ArmedChanged(bool armed, bool allowsOnAir);
    void AuditAppended(ControlAuditEntry entry);
    void ListeningChanged(bool listening, string boundHost, int port, string error);
}
