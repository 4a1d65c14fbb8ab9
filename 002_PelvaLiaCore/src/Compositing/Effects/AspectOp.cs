using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Crops the finished frame to a display aspect: keep this normalised region of it.</summary>
public sealed record AspectOp(RectD Visible) : EffectOp;
