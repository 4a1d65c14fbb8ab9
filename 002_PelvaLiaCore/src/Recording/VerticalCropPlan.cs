namespace PelvaLia.Core.Recording;

/// <summary>A sub-rectangle of the source frame, in pixels.</summary>
public readonly record struct CropRect(double X, double Y, double Width, double Height)
{
    public double X { get; init; } = X;
    public double Y { get; init; } = Y;
    public double Width { get; init; } = Width;
    public double Height { get; init; } = Height;

    public double MidX => X + Width / 2;
}

/// <summary>The shape of a widescreen-to-vertical crop.
/// <para>The crop is as much 9:16 as the source frame allows, so a widescreen capture still
/// crops to a portrait window: 1280x720 cuts to 405x720.</para>
/// <para>An empty observation list yields a single centred keyframe, and a crop with no room
/// to move reports no travel rather than dividing by zero.</para></summary>
public static class VerticalCropPlan
{
    /// <summary>The default interval at which a polled driver is sampled.</summary>
    public const double DefaultSampleInterval = 0.5;

    /// Crop size for a source of the given shape: as much 9:16 as the frame permits.
    public static (double Width, double Height) CropSize(double sourceW, double sourceH,
        double aspectW = 9, double aspectH = 16)
    {
        // Non-positive sizes give a zero crop, so Keyframes returns no keyframes at all.
        if (sourceW <= 0 || sourceH <= 0 || aspectW <= 0 || aspectH <= 0)
        {
            return (0, 0);
        }

        // The height always stays the full source height, and only the width narrows. For 1280x720
        // the width is min(1280, 720 × 9/16 = 405) = 405. A source already narrower than 9:16
        // keeps its full width.
        return (Math.Min(sourceW, sourceH * (aspectW / aspectH)), sourceH);
    }

    /// <summary>Builds the keyframe track from a driver's observations.
    /// <para>Each keyframe centres the crop on the average midpoint of the observed boxes in a
    /// window of samples around it, pulled back inside the frame.</para>
    /// <para>An empty list yields a single centred keyframe, which the renderer treats as
    /// a constant crop.</para></summary>
    public static IReadOnlyList<Keyframe> Keyframes(IReadOnlyList<Observation> observations,
        double sourceW, double sourceH, int smoothingWindow = 5)
    {
        var (width, _) = CropSize(sourceW, sourceH);
        if (width <= 0)
        {
            return Array.Empty<Keyframe>();
        }

        if (observations.Count == 0)
        {
            return new[] { new Keyframe(0, Centred((CropSize(sourceW, sourceH)), sourceW), true) };
        }

        // OrderBy is stable, so observations with equal times keep their input order.
        var sorted = observations.OrderBy(o => o.At).ToList();
        var window = Math.Max(1, smoothingWindow);

        return sorted.Select((o, i) =>
        {
            // Window / 2 uses integer division, so an even window of 4 spans i-2..i+2, the same as
            // 5. Near either end the window is cut short rather than padded.
            var lo = Math.Max(0, i - window / 2);
            var hi = Math.Min(sorted.Count - 1, i + window / 2);
            var centre = sorted.Skip(lo).Take(hi - lo + 1).Average(x => x.Box.MidX);
            return new Keyframe(o.At, Clamp(centre, CropSize(sourceW, sourceH), sourceW), false);
        }).ToList();
    }

    /// The 9:16 window centred on a point, pulled back inside the frame.
    public static CropRect Clamp(double centre, (double Width, double Height) size, double sourceW)
    {
        var half = size.Width / 2;
        // This keeps x within 0..sourceW - width. With 1280 wide and a 405 crop, a centre of 1200
        // gives min(997.5, 875) = 875. A centre of 100 gives 0.
        var x = Math.Min(Math.Max(centre - half, 0), Math.Max(sourceW - size.Width, 0));
        return new CropRect(x, 0, size.Width, size.Height);
    }

    /// The centred crop, which is also what the renderer builds when there is no usable track.
    public static CropRect Centred((double Width, double Height) size, double sourceW) =>
        new CropRect(Math.Max((sourceW - size.Width) / 2, 0), 0, size.Width, size.Height);

    /// <summary>How far the crop moves, as a fraction of its room to move across.</summary>
    public static double Travel(IReadOnlyList<Keyframe> keyframes, double sourceW)
    {
        if (keyframes.Count == 0)
        {
            return 0;
        }

        var xs = keyframes.Select(k => k.Crop.X).ToList();
        var width = keyframes[0].Crop.Width;
        // Writing !(sourceW > width) also returns 0 when either value is NaN. Example: xs from 0
        // to 875 with 875 of room gives 1.0.
        return !(sourceW > width) ? 0 : (xs.Max() - xs.Min()) / (sourceW - width);
    }

    /// <summary>Snaps a crop size to even whole pixels, at least 2 each way, for the render.</summary>
    public static (int Width, int Height) RenderSize((double Width, double Height) crop) =>
        (Math.Max(2, FloorToEven(crop.Width)), Math.Max(2, FloorToEven(crop.Height)));

    /// <summary>
    /// Values round down to an even number, so 405 becomes 404. NaN, infinite and non-positive
    /// values give 0, which RenderSize then raises to 2.
    /// </summary>
    public static int FloorToEven(double v) =>
        double.IsFinite(v) && v > 0 ? (int)(v / 2) * 2 : 0;

    public sealed record Observation(double At, CropRect Box);

    public sealed record Keyframe(double At, CropRect Crop, bool IsCentred);

    /// A linear move between two crop offsets (the negated crop position). A hold is a ramp
    /// between two identical values so the renderer can use one expression for both.
    public sealed record Ramp(double Start, double Duration,
        double FromX, double FromY, double ToX, double ToY)
    {
        /// Constant over its whole span.
        public bool IsStatic => FromX == ToX && FromY == ToY;
    }

    /// <summary>The ramps between consecutive keyframes, with holds before the first and after
    /// the last. A single keyframe is one constant span over the whole duration.</summary>
    public static IReadOnlyList<Ramp> Ramps(IReadOnlyList<Keyframe> keyframes, double duration)
    {
        if (duration <= 0)
        {
            return Array.Empty<Ramp>();
        }

        var ordered = keyframes.OrderBy(k => k.At).ToList();
        Ramp Hold(double start, double h, CropRect i) => new(start, h, -i.X, -i.Y, -i.X, -i.Y);
        if (ordered.Count == 0)
        {
            return Array.Empty<Ramp>();
        }
        if (ordered.Count == 1)
        {
            // A lone keyframe covers the whole duration whatever its time.
            return new[] { Hold(0, duration, ordered[0].Crop) };
        }

        var ramps = new List<Ramp>();
        if (ordered[0].At > 0)
        {
            ramps.Add(Hold(0, ordered[0].At, ordered[0].Crop));
        }

        for (var i = 0; i < ordered.Count - 1; i++)
        {
            var from = Math.Max(0.0, ordered[i].At);
            var to = Math.Min(duration, ordered[i + 1].At);
            // Keyframes with equal times, or spans outside 0..duration, give no ramp, so the crop
            // jumps at that moment.
            if (to <= from)
            {
                continue;
            }
            ramps.Add(new Ramp(from, to - from, -ordered[i].Crop.X, -ordered[i].Crop.Y,
                -ordered[i + 1].Crop.X, -ordered[i + 1].Crop.Y));
        }

        var last = ordered[^1];
        if (last.At < duration)
        {
            // The start is clamped at 0 so that a last keyframe with a negative time still holds
            // from 0.
            ramps.Add(Hold(Math.Max(0.0, last.At), duration - Math.Max(0.0, last.At), last.Crop));
        }

        return ramps;
    }

    /// The moments at which a polled driver is sampled, from zero up to the duration.
    public static IReadOnlyList<double> SampleTimes(double duration, double interval)
    {
        var times = new List<double>();
        if (duration <= 0 || interval <= 0)
        {
            return times;
        }

        // The duration itself is excluded: 2 s at 0.5 gives 0, 0.5, 1 and 1.5.
        for (var t = 0.0; t < duration; t += interval)
        {
            times.Add(t);
        }

        return times;
    }

    /// The render's file name for a recording.
    public static string FileName(string recordingName)
    {
        return "Vertical-" + recordingName + ".mov";
    }
}
