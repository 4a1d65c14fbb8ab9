namespace PelvaLia.Core.Creators;

/// <summary>
/// One entry in a demonstration script's action picker.
/// </summary>
public sealed record PackActionChoice(string Value, string Name);
