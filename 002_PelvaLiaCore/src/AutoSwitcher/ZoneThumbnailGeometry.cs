namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Pure geometry and timing helpers for zone thumbnails.
/// </summary>
public static class ZoneThumbnailGeometry
{
    /// <summary>The thumbnail width.</summary>
    public const int Width = 320;
    /// <summary>See <see cref="Width"/>.</summary>
    public const int Height = 180;

    /// <summary>Letterbox/pillarbox. Wider source: full width + vertically centered; taller: full height + horizontally centered.</summary>
    public static Compositing.RectD AspectFit(double imageWidth, double imageHeight, double targetWidth, double targetHeight)
    {
        // Example: 1920×1080 into 320×240 has image aspect 1.78 over target 1.33, giving height
        // 180 at y 30.
        var imageAspect = imageWidth / imageHeight;
        var targetAspect = targetWidth / targetHeight;
        // Equal aspects take the second branch and fill the whole target.
        if (imageAspect > targetAspect)
        {
            var scaledHeight = targetWidth / imageAspect;
            return new Compositing.RectD(0, (targetHeight - scaledHeight) / 2, targetWidth, scaledHeight);
        }
        // Example: 1080×1920 into 320×180 gives width 101.25 at x 109.375.
        var scaledWidth = targetHeight * imageAspect;
        return new Compositing.RectD((targetWidth - scaledWidth) / 2, 0, scaledWidth, targetHeight);
    }

    /// <summary>
    /// Maps the zone's normalized 0..1 points into <paramref name="drawRect"/>.
    /// </summary>
    public static List<Compositing.PointD> PolygonPixels(StageZone zone, Compositing.RectD drawRect)
        => [.. zone.Points.Select(p => new Compositing.PointD(drawRect.X + p.X * drawRect.Width, drawRect.Y + p.Y * drawRect.Height))];

    /// <summary>
    /// Capture predicate: the shift is known and within the threshold, and the active zone is unchanged.
    /// </summary>
    /// <param name="shift">The stage-motion magnitude; <c>null</c> never captures.</param>
    /// <param name="threshold">The stability threshold.</param>
    /// <param name="activeZoneUnchanged">Whether the active zone is still the same.</param>
    public static bool ShouldCapture(double? shift, double threshold, bool activeZoneUnchanged)
        => shift is { } s && s <= threshold && activeZoneUnchanged;

    /// <summary>The refresh interval in seconds — <c>max(1.0, 1.0/max(previewFrameRate, 1e-6))</c>.</summary>
    public static double RefreshSeconds(double previewFrameRate) => Math.Max(1.0, 1.0 / Math.Max(previewFrameRate, 1e-6));

    /// <summary>
    /// Zones shown for the camera: preset-less zones always, a preset zone only when it is the active one.
    /// </summary>
    public static List<PtzPositionedStageZone> ZonesOnCamera(IEnumerable<PtzPositionedStageZone> zones, Guid? activeZoneId)
        => [.. zones.Where(z => z.PresetSlot is null || z.Id == activeZoneId)];
}
