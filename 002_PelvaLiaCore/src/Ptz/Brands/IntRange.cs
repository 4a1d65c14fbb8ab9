namespace PelvaLia.Core.Ptz.Brands;

/// <summary>An inclusive range of whole numbers.</summary>
public readonly record struct IntRange(int Lower, int Upper);
