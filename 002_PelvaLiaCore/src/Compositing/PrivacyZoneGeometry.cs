namespace PelvaLia.Core.Compositing;

/// <summary>Maps a privacy zone drawn on the full picture into a cropped layer's 0‒1 space.</summary>
public static class PrivacyZoneGeometry
{
    /// <summary>The part of the zone inside the crop, renormalised to the crop; null when nothing of it
    /// falls inside. Without a crop the box comes back unchanged.</summary>
    public static RectD? Remap(RectD box, RectD? crop)
    {
        // No crop leaves the zone in full-picture space.
        if (crop is not { } c) return box;
        var hit = box.Intersection(c);
        if (hit.IsEmpty || c.Width <= 0 || c.Height <= 0) return null;
        // A crop of (0.5, 0, 0.5, 1) turns a zone at (0.6, 0.2, 0.2, 0.2) into (0.2, 0.2, 0.4,
        // 0.2).
        return new RectD((hit.X - c.X) / c.Width, (hit.Y - c.Y) / c.Height, hit.Width / c.Width, hit.Height / c.Height);
    }
}
