namespace PelvaLia.Core.Companion.Sync;

/// <summary>
/// Decoding a media file into a sync envelope failed: container unreadable,
/// codec unsupported, or no audio track present.
/// </summary>
public sealed class AudioEnvelopeException : System.Exception
{
    /// <summary>
    /// Message only: AlignAsync turns a caught exception's message into the report line.
    /// </summary>
    public AudioEnvelopeException(string message) : base(message) { }
}
