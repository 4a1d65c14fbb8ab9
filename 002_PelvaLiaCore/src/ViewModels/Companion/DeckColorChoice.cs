namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// One row of the "Add color" list: a <b>Name</b> and its <b>Hex</b> color value.
/// </summary>
public sealed record DeckColorChoice(string Name, string Hex);
