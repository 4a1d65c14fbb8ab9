namespace PelvaLia.Core.Cameras;

/// <param name="Width">Frame width in pixels.</param>
/// <param name="Height">Frame height in pixels.</param>
/// <param name="MaxFrameRate">The format's highest advertised frame rate.</param>
public readonly record struct CaptureFormatCandidate(int Width, int Height, double MaxFrameRate);

/// <summary>
/// Picks a discovered device's best native capture format — never the out-of-the-box default,
/// which is often a capped small format. Treats the pixel count and max frame rate as
/// independent axes rather than a swap chain: on a combined stereo/multiview format pair
/// (e.g. 2208x1242 @59.94 vs 1920x1080 @119.88) a "high fps at best area" alternation loops
/// between exactly those two forever, so the bigger format swings to the smaller one.
/// Prefer the format with the most pixels; break ties by the higher max frame rate.
/// </summary>
public static class LocalCameraFormatSelector {
    public static CaptureFormatCandidate? Choose(IReadOnlyList<CaptureFormatCandidate> candidates) {
        // An empty list yields null rather than a default format.
        if (candidates.Count == 0) return null;
        var best = candidates[0];
        foreach (var cand in candidates.Skip(1)) {
            // Multiplied as long so large dimensions can't overflow int. 2208x1242 is 2,742,336
            // pixels against 2,073,600 for 1920x1080, so it wins whatever the frame rates.
            long bestPx = (long)best.Width * best.Height, candPx = (long)cand.Width * cand.Height;
            // Strict comparisons keep the earliest candidate when pixel count and frame rate both
            // tie.
            if (candPx > bestPx || (candPx == bestPx && cand.MaxFrameRate > best.MaxFrameRate))
                best = cand;
        }
        return best;
    }
}
