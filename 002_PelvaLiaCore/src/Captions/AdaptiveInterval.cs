namespace PelvaLia.Core.Captions;

/// <summary>The cadence a service actually reveals text at, estimated from the gaps between caption starts.</summary>
public static class AdaptiveInterval
{
    /// <summary>Zero and negative gaps are ignored; the middle element of the rest; null for an empty series.</summary>
    public static double? Median(IEnumerable<double> intervals)
    {
        var deltas = intervals.Where(i => i > 0).OrderBy(i => i).ToList();
        // With an even count this takes the upper middle element without averaging, so [1,2,3,4]
        // gives 3.
        return deltas.Count == 0 ? null : deltas[deltas.Count / 2];
    }

    /// <summary>Gap between one element's start and the next, for a list sorted ascending. One element gives no gaps.</summary>
    public static List<double> Gaps(IReadOnlyList<double> starts)
    {
        var gaps = new List<double>();
        // Unsorted input yields negative gaps, which Median then ignores.
        for (int i = 1; i < starts.Count; i++)
            gaps.Add(starts[i] - starts[i - 1]);
        return gaps;
    }
}
