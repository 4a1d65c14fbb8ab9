using System.Collections.Generic;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>Soft/sharp light-leak flares added onto the image.</summary>
public sealed record LeakOp(IReadOnlyList<LeakBlob> Blobs, double Level, bool Flare) : EffectOp;
