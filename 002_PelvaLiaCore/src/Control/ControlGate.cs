namespace PelvaLia.Core.Control;

using PelvaLia.Core.Compositing;

// What an approval for this action has to have granted, given two answers to
// one question. Two implementations drifting apart either lets a phone act where
// the device said it could not, or refuses an action whose own message promised
// it — and the reason it had to exist was a quiet divergence between two copies
// of the same facts.
internal enum ControlGate
{
    /// <summary>
    /// None is 0, so a gate left unassigned requires no on-air grant.
    /// </summary>
    None,
    OnAir,
    OnAirLong,
}

// Named so a test can assert the 403 body is the same string the panel shows.
internal static class ControlMessages
{
    /// <summary>
    /// Const strings are inlined into callers at compile time, so rebuild dependents after changing
    /// them.
    /// </summary>
    public const string NotOnAir
        = "This session was approved without on-air permission.";

    public const string NotOnAirLong
        = "This session was approved without on-air permission. The operator must grant a new session with on-air enabled.";
}
