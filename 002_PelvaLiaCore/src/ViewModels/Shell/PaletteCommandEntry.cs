using System;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// One command registered with the palette: its id, its coverage kind, the
/// <see cref="PaletteAction"/> it maps to, if any, and an optional reason.
/// </summary>
public sealed record PaletteCommandEntry(
    string Id,
    PaletteCoverageKind Kind,
    PaletteAction? Action = null,
    string? Reason = null);
