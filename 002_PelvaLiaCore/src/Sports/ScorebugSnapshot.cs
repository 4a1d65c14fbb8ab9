using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Bundles everything the overlay renderer needs for one frame: the
/// label strings, the team colours, the scores, the flash levels, the
/// period and clock texts, and the lamps and cards. Immutable, so a
/// frame renders from a stable picture even while the live state
/// moves under it.
/// </summary>
public sealed record ScorebugSnapshot(
    ScorebugDesign Design,
    ScorebugCorner Corner,
    PointD? Position,
    double WidthFraction,
    SportSides Sides,
    string FirstLabel,
    string SecondLabel,
    string FirstColorHex,
    string SecondColorHex,
    int FirstScore,
    int SecondScore,
    double FirstFlash,
    double SecondFlash,
    string PeriodText,
    string ClockText,
    string ShotClockText,
    string DownText,
    bool HasLamps,
    bool FirstLampLit,
    bool SecondLampLit,
    (int Yellow, int Red) FirstCards,
    (int Yellow, int Red) SecondCards);
