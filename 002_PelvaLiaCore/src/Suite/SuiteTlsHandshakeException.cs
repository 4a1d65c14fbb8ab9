namespace PelvaLia.Core.Suite;

using System.IO;

/// <summary>
/// Derives from IOException, so handlers filtering on IOException also catch it.
/// </summary>
public sealed class SuiteTlsHandshakeException : IOException
{
    private string _reason = "";

    public string Reason => _reason;
}
