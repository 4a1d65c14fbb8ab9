namespace PelvaLia.Core.Creators;

/// <summary>
/// Seconds of motion before a position change, at two strengths, for a camera whose
/// switching behaviour is not known.
/// </summary>
/// <remarks>
/// The defaults order notice strictly before warning.
/// </remarks>
public sealed record CreatorsTiming(
    double NoticeSeconds = 2.0,
    double WarningSeconds = 3.0);
