namespace PelvaLia.Core.Cameras;

/// <summary>Per-source analysis sampler: analyzes every 90th frame (~every 3s at 30fps).</summary>
public sealed class QualitySampler
{
    int _count;

    /// <summary>
    /// The count is incremented first, so the 90th call is the first to return true.
    /// </summary>
    public bool ShouldAnalyze() => ++_count % FrameQualityTracker.AnalysisInterval == 0;
}
