namespace PelvaLia.Core.Suite;

/// <summary>What a suite pairing grants its peer. A bit set: the raw value travels as an integer in
/// pairing offers and stored records, and is signed into every handshake answer.</summary>
[Flags]
public enum SuiteCapability
{
    None = 0,
    /// <summary>Read the peer's live state.</summary>
    ReadState = 1 << 0,
    /// <summary>Put content on the peer's screen.</summary>
    PresentContent = 1 << 1,
    /// <summary>Browse the peer's library.</summary>
    ReadLibrary = 1 << 2,
    /// <summary>Answer the peer's tool queries.</summary>
    AnswerTools = 1 << 3,
    /// <summary>Display what the mesh announces (scripture, callouts).</summary>
    Display = 1 << 4,
}
