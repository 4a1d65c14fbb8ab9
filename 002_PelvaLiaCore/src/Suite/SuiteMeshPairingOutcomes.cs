namespace PelvaLia.Core.Suite;

/// <summary>
/// User-facing sentences for each <see cref="SuiteMeshPairingOutcome"/>. Kept in Core rather than typed into the view,
/// so every window shows the same copy.
/// </summary>
public static class SuiteMeshPairingOutcomes
{
    /// <summary>
    /// Any outcome not listed here gets the save-failure sentence, so a new outcome shows that text
    /// until it is given its own arm.
    /// </summary>
    public static string Message(this SuiteMeshPairingOutcome outcome) => outcome switch
    {
        SuiteMeshPairingOutcome.PairedSuccessfully =>
            "Paired with SnapSermons.",
        SuiteMeshPairingOutcome.InvalidCode =>
            "That code was rejected by SnapSermons. Check the code currently shown there and try again.",
        SuiteMeshPairingOutcome.CodeTimedOut =>
            "The code expired before SnapSermons could confirm it. Generate a new code in SnapSermons and try again.",
        SuiteMeshPairingOutcome.Revoked =>
            "SnapSermons no longer recognizes this pairing — it may have been unpaired there. Pair again below.",
        SuiteMeshPairingOutcome.NoResponse =>
            "Sent the code, but SnapSermons never confirmed or rejected it. Check that Require Suite Pairing is on there, and try again.",
        _ =>
            "SnapSermons accepted the code, but the pairing could not be saved to the Keychain. Try again.",
    };
}
