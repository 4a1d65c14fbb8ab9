namespace PelvaLia.Core.Cameras;

/// Detects cameras that are producing black frames — a common symptom of a camera
/// stream being taken by another process, or a phone camera going to sleep.
public sealed class BlackFrameDetector
{
    private readonly Dictionary<Guid, int> _consecutive = new();
    private readonly Dictionary<Guid, bool> _healthy = new();
    private readonly object _gate = new();

    /// <summary>Number of consecutive black frames before a source is flagged.</summary>
    public int BlackFrameThreshold { get; set; } = 2;

    /// <summary>Mean luma below this (0-1) counts as black.</summary>
    public double BrightnessThreshold { get; set; } = 0.05;

    /// <summary>Sample every Nth pixel — enough to be robust while staying fast.</summary>
    public int SampleStep { get; set; } = 20;

    public event Action<Guid>? SourceBecameBlack;
    public event Action<Guid>? SourceRecovered;

    /// <summary>
    /// Records one analysed frame for a source. Fires edge events on transitions.
    /// The counting is lock-guarded so that two frames analysed at the same moment
    /// cannot lose one, and the events fire outside the lock.
    /// </summary>
    public bool Analyze(Guid sourceId, BgraFrame frame)
    {
        // The pixel scan runs before the lock is taken, so a slow frame never blocks other
        // sources' counting.
        var black = IsBlack(frame);

        Action<Guid>? fire;
        bool healthy;
        // Only the counting is held under the lock. The handler is picked inside and called after,
        // so a subscriber that calls back into the detector cannot deadlock on the gate.
        lock (_gate) healthy = Record(sourceId, black, out fire);

        fire?.Invoke(sourceId);
        return healthy;
    }

    private bool Record(Guid sourceId, bool black, out Action<Guid>? fire)
    {
        fire = null;

        if (black)
        {
            var next = _consecutive.GetValueOrDefault(sourceId) + 1;
            _consecutive[sourceId] = next;

            // Fires only on the healthy-to-black edge. Further black frames keep counting without
            // firing again. A threshold of 1 or less flags on the first black frame.
            if (next >= BlackFrameThreshold &&
                _healthy.GetValueOrDefault(sourceId, true))
            {
                _healthy[sourceId] = false;
                fire = SourceBecameBlack;
            }

            return false;
        }

        // Any non-black frame ends the streak, so the threshold counts only unbroken runs.
        _consecutive[sourceId] = 0;

        // A source we have never analysed is healthy until proven otherwise, and is
        // added to the tracking table as such.
        if (_healthy.TryGetValue(sourceId, out var wasHealthy))
        {
            if (!wasHealthy)
            {
                _healthy[sourceId] = true;
                fire = SourceRecovered;
            }
        }
        else
        {
            _healthy[sourceId] = true;
        }

        return true;
    }

    /// <summary>True when the frame is effectively black.</summary>
    public bool IsBlack(BgraFrame f)
    {
        var bytes = f.Data.Span;

        // Offsets for the red, green and blue channels within one pixel.
        int r, g, b;
        switch (f.Order)
        {
            case PixelOrder.Argb: r = 1; g = 2; b = 3; break;
            case PixelOrder.Rgba: r = 0; g = 1; b = 2; break;
            // Any order other than Argb or Rgba is read as BGRA.
            default: b = 0; g = 1; r = 2; break;
        }

        // Besides the mean, count dark samples: a frame that is dark in almost every
        // sample counts as black even when a few bright pixels lift its mean.
        var darkThreshold = Math.Min(1.0, BrightnessThreshold * 2.5);

        double sum = 0;
        int count = 0, dark = 0;
        int step = Math.Max(1, SampleStep);

        for (int y = 0; y < f.Height; y += step)
        {
            for (int x = 0; x < f.Width; x += step)
            {
                int offset = y * f.Stride + x * 4;

                // Bounds guard: a source can momentarily publish a frame whose dimensions
                // and byte buffer disagree (a mid-flight resolution change), and walking
                // off the end of it would throw out of the producer's event handler.
                if (offset + 4 > f.Stride * f.Height || offset + 3 >= bytes.Length)
                    continue;

                // These are the Rec. 601 luma weights. The alpha byte is ignored.
                double luma = (0.299 * bytes[offset + r] + 0.587 * bytes[offset + g] + 0.114 * bytes[offset + b]) / 255.0;
                sum += luma;
                count++;
                if (luma < darkThreshold)
                    dark++;
            }
        }

        // No sample fell inside the buffer. This reports not black, which resets the source's
        // streak.
        if (count == 0)
            return false;

        var meanDark = sum / count < BrightnessThreshold;
        // Example: 100 samples with 95 of them under the dark threshold count as black whatever
        // the mean is. With the default 0.05 threshold, dark means below 0.125.
        var mostlyDark = (double)dark / count >= 0.95;
        return meanDark || mostlyDark;
    }

    public bool IsSourceHealthy(Guid id)
    {
        // A source never analysed reports healthy.
        lock (_gate) return _healthy.GetValueOrDefault(id, true);
    }

    public int BlackFrameCount(Guid id)
    {
        lock (_gate) return _consecutive.GetValueOrDefault(id);
    }

    public void RemoveSource(Guid id)
    {
        lock (_gate)
        {
            _consecutive.Remove(id);
            _healthy.Remove(id);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _consecutive.Clear();
            _healthy.Clear();
        }
    }
}
