/*
 * Holds one evaluation's counts of cameras considered, passed and rejected in each bucket, plus a
 * per-source map of the reason each rejected camera received. Value equality covers every counter
 * and the map's entries.
 */
using System;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// DIAGNOSTIC-ONLY. Per-bucket tallies of why cameras were excluded this evaluation.
/// </summary>
public sealed class FilterDiagnostics : IEquatable<FilterDiagnostics>
{
    public int TotalConsidered { get; set; }
    public int Passed { get; set; }
    public int RejectedUnassigned { get; set; }
    public int RejectedEmptyZone { get; set; }
    public int RejectedNoFrames { get; set; }
    public int RejectedDarkFeed { get; set; }
    public int RejectedGraphicContent { get; set; }
    public int RejectedLowFps { get; set; }
    public int RejectedStale { get; set; }
    public int RejectedPtzHover { get; set; }
    public int RejectedMuted { get; set; }
    /// <summary>Source id → closed rejection reason.</summary>
    public Dictionary<Guid, FilterReason> RejectionsBySource { get; } = new();

    /// <summary>
    /// After the counters, the maps are compared. Equal counts, plus every key of this map present
    /// in the other with the same reason, means both hold the same entries in any order.
    /// </summary>
    public bool Equals(FilterDiagnostics? o) => o is not null
        && TotalConsidered == o.TotalConsidered && Passed == o.Passed
        && RejectedUnassigned == o.RejectedUnassigned && RejectedEmptyZone == o.RejectedEmptyZone
        && RejectedNoFrames == o.RejectedNoFrames && RejectedDarkFeed == o.RejectedDarkFeed
        && RejectedGraphicContent == o.RejectedGraphicContent && RejectedLowFps == o.RejectedLowFps
        && RejectedStale == o.RejectedStale && RejectedPtzHover == o.RejectedPtzHover
        && RejectedMuted == o.RejectedMuted
        && RejectionsBySource.Count == o.RejectionsBySource.Count
        && RejectionsBySource.All(p => o.RejectionsBySource.TryGetValue(p.Key, out var r) && r == p.Value);

    public override bool Equals(object? obj) => Equals(obj as FilterDiagnostics);
    /// <summary>
    /// Hashes only four of the counters. Objects equal under Equals still always hash alike, while
    /// objects differing only elsewhere collide.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(TotalConsidered, Passed, RejectedUnassigned, RejectedLowFps);
}
