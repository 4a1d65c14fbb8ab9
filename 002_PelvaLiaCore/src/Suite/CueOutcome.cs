/*
 * Pairs a cue status with a detail string; each factory fixes the status, and only Done lets the
 * detail default to empty.
 */
namespace PelvaLia.Core.Suite;

public sealed record CueOutcome(CueStatus Status, string Detail)
{
    public static CueOutcome Done(string detail = "") => new(CueStatus.Accepted, detail);
    public static CueOutcome Instead(string detail)   => new(CueStatus.Substituted, detail);
    public static CueOutcome Refused(string detail)   => new(CueStatus.Refused, detail);
    public static CueOutcome Failed(string detail)    => new(CueStatus.Failed, detail);
}
