using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Film grain. <paramref name="FrameIndex"/> is baked into the seed so an animated track
/// produces fresh grain each frame.</summary>
public sealed record GrainOp(double Amount, double Size, bool Mono, long FrameIndex) : EffectOp;
