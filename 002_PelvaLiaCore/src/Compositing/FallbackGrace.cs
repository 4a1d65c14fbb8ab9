using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Compositing;

public static class FallbackGrace
{
    /// <summary>Effective freeze-frame grace (design §8.2.4, §6.1; Z29/Z32):
    /// the configured `fallback_grace_seconds` shrinks toward the "fast"
    /// floor — never below it — as flaps in the window climb through the
    /// signal-graded scale. With the flag off the value is returned unchanged.</summary>
    public static Double Adapted(Boolean adaptiveEnabled, Int32 flapsInWindow,
        Double configured, Double floor, Int32 stableAtOrBelow, Int32 unstableAtOrAbove)
    {
        // With the flag off, configured is returned even when it lies below floor.
        if (!adaptiveEnabled) return configured;
        return CameraReliabilityTracker.Blend(configured, floor,
            CameraReliabilityTracker.FractionForFlaps(flapsInWindow, stableAtOrBelow, unstableAtOrAbove));
    }
}
