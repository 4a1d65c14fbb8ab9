using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports;

/// <summary>A decoded intermission/halftime card, ready to paint.</summary>
public sealed record BreakSnapshot(string Title, string SponsorName, string Tagline, string LogoPath,
                                   RectD? Picture, double Opacity);

/// <summary>A decoded score card: rivalry, colour, the presenting sponsor's already-resolved
/// absolute path, and the theme.</summary>
public sealed record GameCardSnapshot(string Title, string Subtitle, bool FullScreen,
    string FirstName, string SecondName, string FirstColorHex, string SecondColorHex,
    int FirstScore, int SecondScore, string PresentedBy, string PresentedByLogoPath,
    double Opacity, ScorebugCorner Corner, SportsGraphicTheme Theme);

/// <summary>A decoded sponsor bug waiting to be painted: already-resolved file path.</summary>
public sealed record SponsorBugSnapshot(string Name, string LogoPath, ScorebugCorner Corner,
    double WidthFraction);

/// <summary>Everything the render cores need to play out the game flow, handed over as
/// plain data.</summary>
public sealed class GameFlowSnapshot {
    /// <summary>
    /// Each part is independent. Null means that graphic is absent from this snapshot, so a
    /// snapshot can carry any mix of the three.
    /// </summary>
    public BreakSnapshot? BreakScreen { get; set; }
    public GameCardSnapshot? Card { get; set; }
    public SponsorBugSnapshot? Bug { get; set; }
    /// <summary>
    /// True only when all three parts are null. Setting any one of them makes the snapshot
    /// non-empty.
    /// </summary>
    public bool IsEmpty => BreakScreen is null && Card is null && Bug is null;
}
