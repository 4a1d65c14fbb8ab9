using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Sports.Graphics;

/// <summary>One frame's worth of Sports graphics content: every optional layer
/// (scorebug, player, tile strips, events, game-flow cards/break, replay,
/// commercial) plus cross-cutting flags.</summary>
public sealed record SportsGraphicsFrame
{
    public ScorebugSnapshot? Scorebug              { get; init; }
    public IReadOnlyList<TileScorebug> TileScorebugs { get; init; } =
        Array.Empty<TileScorebug>();
    public PlayerGraphicContent? Player            { get; init; }
    /// <summary>
    /// Used only when Player is set: it is the Player layer's opacity and, for full-screen content,
    /// how strongly the scorebug fades.
    /// </summary>
    public double PlayerOpacity                    { get; init; }
    public SportsGraphicTheme Theme                { get; init; } =
        SportsGraphicTheme.Standard;
    public SportsEventGraphicsSnapshot? Events     { get; init; }
    public GameFlowSnapshot? Flow                  { get; init; }
    public ReplayIndicatorSnapshot? Replay         { get; init; }
    /// <summary>
    /// When true the cover is fully opaque and a Commercial layer is added even with no break
    /// screen.
    /// </summary>
    public bool CommercialPlaying                  { get; init; }
    public RectD? CommercialCorner                 { get; init; }
    /// <summary>true → the scorebug layers are ordered after the commercial
    /// cover layers and the break screen no longer fades the scorebug.</summary>
    public bool ScorebugOverCommercials            { get; init; }
}
