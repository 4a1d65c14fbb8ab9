/*
 * Positional record bundling a key string with its width, state and tooltip; records compare equal
 * when all four values match.
 */
namespace PelvaLia.Core.ViewModels.Overlays;

public sealed record KeyCap(string Key, double Width, KeyCapState State, string Tooltip);
