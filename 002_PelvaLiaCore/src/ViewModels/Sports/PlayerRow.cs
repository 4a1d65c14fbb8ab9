using PelvaLia.Core.Sports;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>
/// One player on a team roster. <see cref="LowerThirdCode"/> and
/// <see cref="RevealCode"/> hold the codes that fire each player's animation.
/// </summary>
public sealed record PlayerRow(
    string Number,
    string Name,
    ScoreSide Side,
    string LowerThirdCode,
    string RevealCode);
