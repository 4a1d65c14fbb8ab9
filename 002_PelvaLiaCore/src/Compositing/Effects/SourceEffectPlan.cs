using System.Linq;
using System.Collections.Generic;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>The post effects planned for a source, and how to run them.</summary>
public sealed record SourceEffectPlan(IReadOnlyList<EffectOp> Ops, bool NeedsMatte,
                                      bool HoldPrevious, bool Animating)
{
    /// <summary>
    /// Counts only Ops, so a plan with no effects is empty even when NeedsMatte, HoldPrevious or
    /// Animating is set.
    /// </summary>
    public bool IsEmpty => Ops.Count == 0;

    /// <summary>The effect chain's output size — a 90°/270° rotation turns portrait into landscape.</summary>
    public (int W, int H) OutputSize(int w, int h) =>
        Ops.OfType<VisualFxOp>().Any(o => o.Spec.Rotation is 90 or 270) ? (h, w) : (w, h);
}
