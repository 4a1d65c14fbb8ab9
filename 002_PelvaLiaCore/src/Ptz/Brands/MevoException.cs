/*
 * Carries a Mevo control failure as a MevoErrorKind plus an English message, so callers can branch
 * on Kind rather than parse text. The static factories fix the kind and, for most kinds, a
 * standard message. Protocol and CommandFailed pass the caller's text through unchanged.
 */
namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Error raised by a Mevo camera control.</summary>
public sealed class MevoException : Exception
{
    public MevoException(MevoErrorKind kind, string message) : base(message)
    {
        Kind = kind;
        // Detail always holds the same text that was passed to the base Exception as Message.
        Detail = message;
    }

    /// <summary>
    /// Set once in the constructor. It is the only field SuggestsOtherController looks at.
    /// </summary>
    public MevoErrorKind Kind { get; }
    /// <summary>Free-text detail in English, for logs.</summary>
    public string Detail { get; }

    public static MevoException NotConnected() =>
        new(MevoErrorKind.NotConnected, "Not connected to the camera.");
    public static MevoException Closed() =>
        new(MevoErrorKind.Closed, "The camera closed the connection.");
    public static MevoException Timeout() =>
        new(MevoErrorKind.Timeout, "The camera did not answer in time.");
    public static MevoException Busy() =>
        new(MevoErrorKind.Busy, "Another request is still running.");
    public static MevoException Protocol(string s) => new(MevoErrorKind.ProtocolError, s);
    /// <summary>
    /// An empty reason falls back to a generic refusal text, so Detail is never empty for this
    /// kind.
    /// </summary>
    public static MevoException AuthorizationRejected(string s) =>
        new(MevoErrorKind.AuthorizationRejected,
            s.Length == 0 ? "The camera refused the connection." : s);
    public static MevoException CommandFailed(string s) => new(MevoErrorKind.CommandFailed, s);
    public static MevoException Unsupported(string name) =>
        new(MevoErrorKind.Unsupported, $"The camera does not support {name}.");

    /// <summary>
    /// True when closed/refused suggests another controller (single-client policy).
    /// </summary>
    public bool SuggestsOtherController => Kind is MevoErrorKind.Closed or MevoErrorKind.AuthorizationRejected;
}
