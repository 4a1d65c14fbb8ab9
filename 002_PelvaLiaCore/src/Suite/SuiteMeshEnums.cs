namespace PelvaLia.Core.Suite;

/// <summary>How the last attempt to pair with SnapSermons over the mesh ended;
/// <see cref="SuiteMeshPairingOutcomes.Message"/> gives the sentence shown for it.</summary>
public enum SuiteMeshPairingOutcome
{
    PairedSuccessfully,
    /// <summary>The code was rejected while it was still fresh.</summary>
    InvalidCode,
    /// <summary>The rejection came after the challenge lifetime had run out.</summary>
    CodeTimedOut,
    /// <summary>The stored pairing was refused on reconnect.</summary>
    Revoked,
    /// <summary>The code was sent but never confirmed or rejected.</summary>
    NoResponse,
    /// <summary>Accepted, but the secret could not be stored.</summary>
    KeychainWriteFailed,
}

/// <summary>Why a mesh tool query got no answer.</summary>
public enum SuiteMeshToolQueryError
{
    NotPaired,
    NotConnected,
    TimedOut,
}

/// <summary>The read-only tools SnapSermons answers over the mesh; <see cref="SuiteBrainToolNames.Wire"/>
/// gives each one's wire name.</summary>
public enum SuiteBrainTool
{
    LiveScripture,
    CurrentSermon,
    /// <summary>Search the sermon library for the query.</summary>
    Search,
}
