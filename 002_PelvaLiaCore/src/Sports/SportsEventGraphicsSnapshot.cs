/*
 * Groups a moment's graphics state: layers, each pairing a graphic with opacity and content, plus
 * theme and accent.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.Sports;

public sealed record SportsEventLayer(
    SportsEventGraphic Graphic,
    double Opacity,
    SportsEventGraphicContent Content);

public sealed record SportsEventGraphicsSnapshot(
    IReadOnlyList<SportsEventLayer> Layers,
    SportsGraphicTheme Theme,
    string AccentHex);
