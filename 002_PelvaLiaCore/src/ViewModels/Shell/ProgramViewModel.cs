using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Shell;

/// The fallback badge kinds shown over the Program view.
public enum FallbackBadgeKind { None, Fallback, Grace, Resumed }

public readonly record struct FallbackBadge(FallbackBadgeKind Kind, int Seconds = 0)
{
    public static readonly FallbackBadge None = new(FallbackBadgeKind.None);

    public string Text => Kind switch
    {
        FallbackBadgeKind.Fallback => L10n.Get("FALLBACK"),
        FallbackBadgeKind.Grace => L10n.Get("Falling back in %llds…", (long)Seconds),
        FallbackBadgeKind.Resumed => L10n.Get("RESUMED"),
        _ => "",
    };

    /// `engines` = (SwInUse, GraceRemaining, LossAge) per capture instance;
    /// `programShowsLiveContent` = the Program shows live content —
    /// then FALLBACK never shows. `resumedBadgeSeconds` = how long RESUMED stays up.
    public static FallbackBadge Evaluate(
        IEnumerable<(bool SwInUse, double?, double?)> engines,
        bool programShowsLiveContent,
        double resumedBadgeSeconds)
    {
        var list = engines.ToList();
        // FALLBACK outranks the grace countdown and RESUMED, but it is suppressed whenever the
        // Program shows live content.
        if (list.Any(e => e.Item1) && !programShowsLiveContent)
            return new FallbackBadge(FallbackBadgeKind.Fallback);
        // Shortest grace time across engines, or -1 when none reports one, so the check below
        // fails.
        double remaining = list.Where(e => e.Item2 != null)
            .Select(e => e.Item2!.Value).DefaultIfEmpty(-1).Min();
        // Rounded up so a partial second still shows, e.g. 0.2 s reads "1s" and 2.1 s reads "3s".
        if (remaining > 0) return new FallbackBadge(FallbackBadgeKind.Grace, (int)Math.Ceiling(remaining));
        // RESUMED stays up while any engine's loss age is strictly below the threshold.
        if (list.Any(e => e.Item3 is { } age && age < resumedBadgeSeconds))
            return new FallbackBadge(FallbackBadgeKind.Resumed);
        return None;
    }
}

/// One zone's overlay on the Program view.
public sealed record ProgramZoneOverlay(
    Guid SourceId,
    Guid ZoneId,
    string Name,
    IReadOnlyList<PointD> Points,
    RectD LayerRect,
    ZoneOverlayStatus Status)
{
    /// The per-zone status badge: Face for a frontal face, Person while the zone is occupied
    /// or holds a face rect, Motion for motion, otherwise Empty.
    public static ZoneOverlayStatus StatusOf(bool? occupied, bool? faceFrontal, bool? faceRect, bool? motion)
    {
        // Checked in priority order, and a null flag counts as not set.
        if (faceFrontal == true) return ZoneOverlayStatus.Face;
        if (occupied == true || faceRect == true) return ZoneOverlayStatus.Person;
        if (motion == true) return ZoneOverlayStatus.Motion;
        return ZoneOverlayStatus.Empty;
    }

    public string StatusLabel => Status switch
    {
        ZoneOverlayStatus.Face => L10n.Get("Face"),
        ZoneOverlayStatus.Person => L10n.Get("Person"),
        ZoneOverlayStatus.Motion => L10n.Get("Motion"),
        _ => L10n.Get("Empty"),
    };
}
