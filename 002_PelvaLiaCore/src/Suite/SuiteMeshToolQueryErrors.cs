namespace PelvaLia.Core.Suite;

/// <summary>
/// User-facing sentences for each <see cref="SuiteMeshToolQueryError"/>, in Core so the windows that ask for a read
/// share the exact copy.
/// </summary>
public static class SuiteMeshToolQueryErrors
{
    /// <summary>
    /// Any error other than the two named ones is reported as a timeout.
    /// </summary>
    public static string Message(this SuiteMeshToolQueryError error) => error switch
    {
        SuiteMeshToolQueryError.NotPaired => "Not paired with SnapSermons yet.",
        SuiteMeshToolQueryError.NotConnected => "SnapSermons is not connected right now.",
        _ => "SnapSermons did not answer in time.",
    };
}
