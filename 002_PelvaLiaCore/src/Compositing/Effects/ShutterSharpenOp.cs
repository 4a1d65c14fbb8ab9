using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Restores apparent sharpness lost to short-exposure motion blur: an unsharp mask scaled
/// by <paramref name="Amount"/>, plus a mild low-frequency clarity lift.</summary>
public sealed record ShutterSharpenOp(double Amount) : EffectOp;
