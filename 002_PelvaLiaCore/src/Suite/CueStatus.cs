namespace PelvaLia.Core.Suite;

/// <summary>What became of one cue command; the wire spelling is <see cref="CueResult.StatusWire"/>.</summary>
public enum CueStatus
{
    /// <summary>Done as asked.</summary>
    Accepted,
    /// <summary>Done, but with something else in its place.</summary>
    Substituted,
    /// <summary>Deliberately not done (locked, safe mode, not allowed).</summary>
    Refused,
    /// <summary>Tried and could not be done.</summary>
    Failed,
}
