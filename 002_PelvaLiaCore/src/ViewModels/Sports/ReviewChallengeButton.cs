using PelvaLia.Core.Sports;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>
/// One of the desk's challenge buttons: its side, label, detail line, whether it's enabled, and
/// its help text.
/// </summary>
public sealed record ReviewChallengeButton(
    ScoreSide Side,
    string Label,
    string Detail,
    bool Enabled,
    string Help);
