using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Sends a typed result message to a paired companion.
/// </summary>
public interface ICompanionSender
{
    /// <summary>
    /// The payload is typed as object, so the compiler checks nothing about its shape.
    /// </summary>
    Task SendAsync(Guid deviceId, string type, object payload, CancellationToken cancellationToken = default);
}
