namespace PelvaLia.Core.Suite;

using System.IO;

/// <summary>
/// Derives from IOException, so handlers filtering on IOException also catch it.
/// </summary>
public sealed class SuiteTlsHandshakeException : IOException
{
    private string _reason = "";

    /// <summary>The handshake failed for <paramref name="reason"/>, a sentence for the status line.</summary>
    public SuiteTlsHandshakeException(string reason, Exception? inner = null)
        : base("TLS handshake failed: " + reason, inner) => _reason = reason;

    public string Reason => _reason;
}
