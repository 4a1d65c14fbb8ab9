using PelvaLia.Core.Companion.Policy;

namespace PelvaLia.Core.Companion.Video;

/// <summary>Startup configuration for <see cref="CompanionVideoReceiver"/>. The delegates are read on
/// every use, so a settings change takes effect without restarting the listener.</summary>
public sealed class CompanionVideoReceiverOptions
{
    /// <summary>The plaintext video port; the encrypted sibling listens two above it.</summary>
    public int Port { get; init; } = CompanionTlsWire.DefaultVideoPort;
    /// <summary>Ceiling, in seconds, of the listener's doubling retry delay.</summary>
    public Func<double> RetryCeilingSeconds { get; init; } = () => 30.0;
    /// <summary>Whether a plaintext video link may carry a camera.</summary>
    public Func<bool> AllowUnencrypted { get; init; } = () => true;
    public TimeSpan TlsHandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
}
