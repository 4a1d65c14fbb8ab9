namespace PelvaLia.Core.Ptz.Brands;

/// <summary>A numbered step with the label shown for it.</summary>
public sealed record BirdDogStep(int Id, string Label);
