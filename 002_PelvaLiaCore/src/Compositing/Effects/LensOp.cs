using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Lens / off-center distortion. Parameters are fractions, not pixels.</summary>
public sealed record LensOp(double Distortion, double Fringe, double EdgeSoftness) : EffectOp;
