using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Sports.Graphics;

/// <summary>Pure z-order and visibility rules for Sports graphics.</summary>
public static class SportsLayerPlan
{
    /// <summary>Commercial cover opacity: full while a commercial plays,
    /// otherwise the break screen's opacity (0 when there is none).</summary>
    public static double CommercialCover(SportsGraphicsFrame f) =>
        f.CommercialPlaying ? 1.0 : (f.Flow?.BreakScreen?.Opacity ?? 0);

    /// <summary>Scorebug opacity: faded by the strongest full-screen player,
    /// full-screen flow card or (unless the scorebug sits over commercials)
    /// break screen.</summary>
    public static double ScorebugOpacity(SportsGraphicsFrame f)
    {
        // The strongest full-screen layer sets the fade; fades are not summed. Player 0.6 and card
        // 0.3 give a scorebug opacity of 0.4.
        var playerFullScreen = f.Player is { IsFullScreen: true } ? f.PlayerOpacity : 0;
        var cardFullScreen = f.Flow?.Card is { FullScreen: true } c ? c.Opacity : 0;
        var commercialFullScreen = f.ScorebugOverCommercials ? 0 : (f.Flow?.BreakScreen?.Opacity ?? 0);
        // The clamp keeps the result within 0..1 even if an input opacity is out of range.
        return Math.Clamp(
            1.0 - Math.Max(playerFullScreen, Math.Max(cardFullScreen, commercialFullScreen)),
            0, 1);
    }

    /// <summary>One drawable layer with its effective opacity and, for event
    /// layers, its index within the event snapshot.</summary>
    public readonly record struct Entry(SportsLayerKind Kind, double Opacity, int Index = 0);

    /// <summary>The complete ordered plan for a frame (hidden layers excluded).</summary>
    public static IReadOnlyList<Entry> Order(SportsGraphicsFrame f)
    {
        var list = new List<Entry>();
        var events = f.Events;
        // Index is the position in events.Layers, so hidden layers that are skipped still count
        // toward later indices.
        if (events != null)
            for (var i = 0; i < events.Layers.Count; i++)
                if (events.Layers[i].Opacity > 0)
                    list.Add(new(SportsLayerKind.Event,
                        events.Layers[i].Opacity, i));

        // EventOnly content never produces a Player layer.
        if (f.Player is { } p && p is not PlayerGraphicContent.EventOnly
            && f.PlayerOpacity > 0)
            list.Add(new(SportsLayerKind.Player, f.PlayerOpacity));

        if (f.Flow?.Bug != null)
            list.Add(new(SportsLayerKind.SponsorBug, 1));

        if (f.Flow?.Card is { } card && card.Opacity > 0)
            list.Add(new(SportsLayerKind.FlowCard, card.Opacity));

        if (f.Replay != null)
            list.Add(new(SportsLayerKind.ReplayBadge, 1));

        var scorebugLayers = new List<Entry>();
        // Tile strips always get opacity 1; only the main scorebug takes the full-screen fade.
        if (f.TileScorebugs.Count > 0)
            scorebugLayers.Add(new(SportsLayerKind.TileScorebugs, 1));
        if (f.Scorebug != null)
        {
            var o = ScorebugOpacity(f);
            // A fully faded scorebug is left out of the plan rather than added at 0.
            if (o > 0) scorebugLayers.Add(new(SportsLayerKind.Scorebug, o));
        }
        var coverLayers = new List<Entry>();
        var breakScreen = f.Flow?.BreakScreen;
        if (breakScreen is { Opacity: > 0 })
            coverLayers.Add(new(SportsLayerKind.BreakScreen, breakScreen.Opacity));
        if (f.CommercialPlaying)
            coverLayers.Add(new(SportsLayerKind.Commercial, 1));

        // The break screen always precedes the commercial within the cover group; this flag only
        // moves the scorebug group relative to that group.
        if (f.ScorebugOverCommercials)
        {
            list.AddRange(coverLayers);
            list.AddRange(scorebugLayers);
        }
        else
        {
            list.AddRange(scorebugLayers);
            list.AddRange(coverLayers);
        }
        return list;
    }
}
