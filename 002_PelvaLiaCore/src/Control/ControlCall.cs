namespace PelvaLia.Core.Control;

/// <summary>One incoming control call: the method, the seat's grant, the peer for audit, and an audit pass-through.</summary>
public sealed class ControlCall(string method, ControlGrant grant, Action<string> note)
{
    public string Method { get; } = method;
    public ControlGrant Grant { get; } = grant;
    public string Client => Grant.Client;
    public bool AllowsOnAir => Grant.AllowsOnAir;
    /// <summary>
    /// Audit text goes straight to the delegate supplied at construction, with no buffering.
    /// </summary>
    public void Note(string text) => note(text);
}
