using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Radial vignette: <paramref name="Size"/> is the fraction of the half-diagonal that stays
/// clear, <paramref name="Softness"/> the fraction of that span the falloff covers.</summary>
public sealed record VignetteOp(double Amount, double Size, double Softness) : EffectOp;
