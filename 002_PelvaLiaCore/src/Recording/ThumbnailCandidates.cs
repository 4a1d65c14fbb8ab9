namespace PelvaLia.Core.Recording;

/// <summary>
/// The pure scoring behind a recording's thumbnail shortlist: each sampled frame is measured for
/// sharpness (variance of a Laplacian on a small grayscale), exposure (mean brightness) and faces;
/// frames inside dead air (long gaps in the transcript) are left out, and the rest are ranked.
/// </summary>
public static class ThumbnailCandidates
{
    /// <summary>One sampled frame: its time in seconds, its sharpness, its mean brightness (0..1),
    /// how many faces it shows and the tallest face's height as a fraction of the frame.</summary>
    public sealed record Frame(double At, double Sharpness, double Brightness, int Faces, double FaceSize);

    /// <summary>A ranked frame: its score (0..1) and the reasons it scored.</summary>
    public sealed record Candidate(Frame Frame, double Score, IReadOnlyList<string> Reasons);

    /// <summary>Variance of the 4-neighbour Laplacian over the inner pixels of a gray image; blur
    /// flattens edges, so a higher value is a sharper frame.</summary>
    public static double Sharpness(byte[] gray, int width, int height)
    {
        if (width < 3 || height < 3 || gray.Length < width * height) return 0;
        double sum = 0, sumSq = 0;
        int n = 0;
        for (int y = 1; y < height - 1; y++)
            for (int x = 1; x < width - 1; x++)
            {
                int i = y * width + x;
                double lap = gray[i - 1] + gray[i + 1] + gray[i - width] + gray[i + width] - 4 * gray[i];
                sum += lap;
                sumSq += lap * lap;
                n++;
            }
        double mean = sum / n;
        return sumSq / n - mean * mean;
    }

    /// <summary>Mean brightness, 0 (black) to 1 (white).</summary>
    public static double Brightness(byte[] gray)
    {
        if (gray.Length == 0) return 0;
        long total = 0;
        foreach (var b in gray) total += b;
        return total / (255.0 * gray.Length);
    }

    /// <summary>Spans of at least <paramref name="minimumSeconds"/> with no caption line: before
    /// the first line, between lines, and after the last line up to <paramref name="duration"/>.</summary>
    public static IReadOnlyList<(double Start, double End)> DeadAir(IReadOnlyList<TranscriptRow> rows, double duration,
        double minimumSeconds)
    {
        var spans = new List<(double, double)>();
        double previous = 0;
        foreach (var start in rows.Select(r => r.Start).Where(s => s >= 0).OrderBy(s => s))
        {
            if (start - previous >= minimumSeconds) spans.Add((previous, start));
            previous = Math.Max(previous, start);
        }
        if (duration - previous >= minimumSeconds) spans.Add((previous, duration));
        return spans;
    }

    /// <summary>The frames that fall outside every dead-air span.</summary>
    public static IReadOnlyList<Frame> Usable(IReadOnlyList<Frame> frames, IReadOnlyList<(double Start, double End)> deadAir) =>
        frames.Where(f => !deadAir.Any(d => f.At >= d.Start && f.At < d.End)).ToList();

    /// <summary>
    /// Ranks frames best first. Each part scores 0..1: faces by the tallest face's size (a face a
    /// third of the frame tall scores 1), sharpness relative to the sharpest frame, exposure by
    /// closeness of the mean brightness to mid-grey. The score is the weighted mean of the parts.
    /// </summary>
    public static IEnumerable<Candidate> Ranked(IReadOnlyList<Frame> frames, double faceWeight, double sharpnessWeight,
        double exposureWeight)
    {
        if (frames.Count == 0) return [];
        double sharpest = Math.Max(1e-9, frames.Max(f => f.Sharpness));
        double weights = Math.Max(1e-9, faceWeight + sharpnessWeight + exposureWeight);
        return frames
            .Select(f =>
            {
                double face = f.Faces > 0 ? Math.Min(1, f.FaceSize * 3) : 0;
                double sharp = f.Sharpness / sharpest;
                double exposure = Math.Max(0, 1 - Math.Abs(f.Brightness - 0.5) * 2);
                var reasons = new List<string>();
                if (face >= 0.5) reasons.Add(f.Faces > 1 ? "Faces are clearly visible" : "A face is clearly visible");
                if (sharp >= 0.8) reasons.Add("Sharp");
                if (exposure >= 0.7) reasons.Add("Well exposed");
                double score = (face * faceWeight + sharp * sharpnessWeight + exposure * exposureWeight) / weights;
                return new Candidate(f, score, reasons);
            })
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.Frame.At)
            .ToList();
    }
}
