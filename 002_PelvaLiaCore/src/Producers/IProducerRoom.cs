namespace PelvaLia.Core.Producers;

/// <summary>How a producer room connection is set up: the end-to-end media key (null until the
/// welcome brings one), whether this side publishes the program, and the program's rate.</summary>
public sealed record ProducerRoomOptions(string? MediaKey, bool PublishProgram, int Fps, int BitrateKbps);

/// <summary>
/// The real-time room studio and producers share: reliable data messages addressed by
/// identity, and the studio's program picture. The platform supplies it; events may arrive on
/// any thread.
/// </summary>
public interface IProducerRoom : IDisposable
{
    /// <summary>Sender identity, topic, payload.</summary>
    event Action<string, string, byte[]>? DataReceived;
    event Action<string>? ParticipantConnected;
    event Action<string>? ParticipantDisconnected;
    /// <summary>A program frame: BGRA bytes, width, height.</summary>
    event Action<byte[], int, int>? ProgramFrameArrived;
    /// <summary>The room closed; the message, or null for a clean close.</summary>
    event Action<string?>? Disconnected;

    Task ConnectAsync(string url, string token, ProducerRoomOptions options, CancellationToken ct = default);
    Task DisconnectAsync();
    /// <summary>Sends one reliable message to one participant.</summary>
    Task SendAsync(byte[] data, string destinationIdentity);
    /// <summary>Replaces the end-to-end media key.</summary>
    void SetMediaKey(string key);
    IReadOnlyCollection<string> RemoteIdentities { get; }
    /// <summary>Hands the room the latest program frame (BGRA) to publish.</summary>
    void OfferProgramFrame(byte[] bgra, int width, int height);
}
