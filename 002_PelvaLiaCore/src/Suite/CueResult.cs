namespace PelvaLia.Core.Suite;

/// <summary>
/// SNAP Suite command-cue protocol — the runtime vocabulary.
///
/// What this layer deliberately does NOT do: parse "{CAM Take 1}" out of slide
/// notes. The optional Tag on each command carries that source text along.
///
/// This layer's unit is the per-block MESSAGE: the commands a slide fires as
/// one lyric block goes on screen, sent together, one ack back. Commands
/// arriving via lookahead are not acked.
/// </summary>

public sealed record CueResult(int CommandIndex, CueStatus Status, string Detail = "")
{
    /// <summary>Wire spelling ("accepted" / "substituted" / "refused" / "failed").</summary>
    public static string StatusWire(CueStatus s) => s switch
    {
        CueStatus.Accepted    => "accepted",
        CueStatus.Substituted => "substituted",
        CueStatus.Refused     => "refused",
        _                     => "failed",
    };
}
