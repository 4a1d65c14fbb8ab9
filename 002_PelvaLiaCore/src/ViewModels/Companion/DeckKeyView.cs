using PelvaLia.Core.Companion.Master;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One key of the Companion Deck as the canvas draws it: a fixed nine slot grid where an empty
/// slot is as much a drop target as an occupied one, and an occupied slot carries a label, a
/// colour, a symbol, and the two things the canvas must mark at a glance, missing and locked
/// (Part 33).
/// </summary>
public sealed record DeckKeyView(
    DeckButton Button, string Label, bool IsMissing, bool IsLocked,
    string Tooltip, string ColorHex, string Symbol, bool ShowsPreview);

/// <summary>
/// One row of the action palette: what the Companion may press (Part 33's palette lists Snap's
/// real studio commands and the Companion's own machine control, and nothing that is not real
/// here, per P0.3).
/// </summary>
public sealed record PaletteItem(string Kind, string Target, string Name, string Detail, string Tooltip);
