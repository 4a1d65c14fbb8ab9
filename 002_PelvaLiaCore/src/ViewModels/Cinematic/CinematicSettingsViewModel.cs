/*
 * Records pairing a display label with either a single value or a preset's named numeric settings.
 */
using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.Cinematic;

public sealed record CinematicChoice(string Label, object Value);

public sealed record CinematicPreset(
    string Label,
    IReadOnlyDictionary<string, double> Values);
