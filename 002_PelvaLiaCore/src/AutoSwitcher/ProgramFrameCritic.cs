using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Pure critic for the PROGRAM frame. It takes rectangles that were already located
/// (people, faces and visible overlays) and reports people cropped at a frame edge and
/// faces covered by an overlay.
///
/// <para><b>Pure.</b> No capture is involved and nothing times out: the caller must
/// already hold the rectangles. The critic only ever receives rectangles, never pixels.</para>
///
/// <para><b>One convention for every caller.</b> Rectangles are in top-left origin,
/// as fractions of the frame, each in [0,1]×[0,1].</para>
/// </summary>
public static class ProgramFrameCritic
{
    /// <summary>
    /// A rectangle reaching within this fraction of an edge counts as cropped there.
    /// </summary>
    public const double EdgeCropMargin = 0.015;

    /// <summary>
    /// A face has to overlap a visible overlay by this fraction of ITS OWN area — not of
    /// the overlay's, and not of the frame's — before it counts as covered at all. Without
    /// any floor, the smallest non-zero overlap would make every tiny face trip the critic.
    /// </summary>
    public const double OverlayCoverageThreshold = 0.25;

    /// <summary>An overlay's label and rectangle, in the same convention as everything else here.</summary>
    public sealed record OverlayRegion(string Name, RectD Rect);

    /// <summary>
    /// What the critic found wrong with a program frame.
    /// </summary>
    public enum FindingKind
    {
        HeadCroppedAtTop,
        HeadCroppedAtBottom,
        HeadCroppedAtLeft,
        HeadCroppedAtRight,
        OverlayCoversFace,
    }

    public readonly record struct Finding(FindingKind Kind, string? OverlayName = null)
    {
        /// <summary>
        /// The <c>AI-005/croppedTop</c> · <c>AI-005/croppedBottom</c> · … · <c>AI-005/overlay/&lt;name&gt;</c>
        /// line item this finding belongs under.
        /// </summary>
        public string Subject => Kind switch
        {
            FindingKind.HeadCroppedAtTop => "AI-005/croppedTop",
            FindingKind.HeadCroppedAtBottom => "AI-005/croppedBottom",
            FindingKind.HeadCroppedAtLeft => "AI-005/croppedLeft",
            FindingKind.HeadCroppedAtRight => "AI-005/croppedRight",
            _ => $"AI-005/overlay/{OverlayName}",
        };

        /// <summary>
        /// Why this subject failed — the finding's own words, without the subject's name
        /// repeated.
        /// </summary>
        public string TerseDescription => Kind switch
        {
            FindingKind.HeadCroppedAtTop => "A person's head is cropped at the top of the frame.",
            FindingKind.HeadCroppedAtBottom => "A person is cropped at the bottom of the frame.",
            FindingKind.HeadCroppedAtLeft => "A person is cropped at the left edge of the frame.",
            FindingKind.HeadCroppedAtRight => "A person is cropped at the right edge of the frame.",
            _ => $"\"{OverlayName}\" is covering a face on screen.",
        };
    }

    /// <summary>
    /// Every problem the given rectangles reveal about one program frame, in a stable
    /// order (person crops first, each edge in turn, then any overlay coverage), with
    /// identical findings reported only once. No finding when every rectangle stays inside
    /// the frame's interior and no overlay covers a face — that is a pass.
    /// </summary>
    public static List<Finding> Findings(
        IReadOnlyList<RectD> personRects,
        IReadOnlyList<RectD> faceRects,
        IReadOnlyList<OverlayRegion> overlays)
    {
        List<Finding> all = [];

        foreach (RectD person in personRects)
        {
            // A person near two edges yields one finding per edge. Example: MinY 0.01 ≤ 0.015
            // counts as cropped at the top, while MinY 0.02 does not.
            if (person.MinY <= EdgeCropMargin) all.Add(new Finding(FindingKind.HeadCroppedAtTop));
            if (person.MaxY >= 1.0 - EdgeCropMargin) all.Add(new Finding(FindingKind.HeadCroppedAtBottom));
            if (person.MinX <= EdgeCropMargin) all.Add(new Finding(FindingKind.HeadCroppedAtLeft));
            if (person.MaxX >= 1.0 - EdgeCropMargin) all.Add(new Finding(FindingKind.HeadCroppedAtRight));
        }

        foreach (RectD face in faceRects)
        {
            double faceArea = face.Width * face.Height;
            // A zero-area face is skipped, since the coverage ratio below divides by it.
            if (faceArea <= 0) continue;
            foreach (OverlayRegion overlay in overlays)
            {
                RectD overlap = face.Intersection(overlay.Rect);
                if (overlap.IsEmpty) continue;
                // Coverage is measured against the face's area. Example: a 0.1×0.1 face (area
                // 0.01) under a 0.05×0.05 overlap (0.0025) gives 0.25, which is exactly the
                // threshold and counts.
                if (overlap.Width * overlap.Height / faceArea >= OverlayCoverageThreshold)
                    all.Add(new Finding(FindingKind.OverlayCoversFace, overlay.Name));
            }
        }

        // Finding is a record struct, so two findings are equal when Kind and OverlayName match.
        // HashSet.Add returns false for a repeat, so Where keeps only the first of each and the
        // order is preserved. Two people cropped at the top therefore give one HeadCroppedAtTop.
        HashSet<Finding> seen = [];
        return all.Where(seen.Add).ToList();
    }
}
