using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Blends the incoming (freshly rendered) frame with the previous displayed frame to imitate a
/// real shutter: <c>displayed = Weight·incoming + (1−Weight)·previous</c>.
/// </summary>
public sealed record ShutterBlendOp(double Weight) : EffectOp;
