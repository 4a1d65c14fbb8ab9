namespace PelvaLia.Core.Overlays;

/// <summary>The thin contract an overlay module satisfies to expose its content for the built-in renderer. The draw
/// list is built on demand; PixelsPerPoint gives the content's pixel density.</summary>
public sealed record OverlayContent(string Slot, string Variant, double PixelsPerPoint,
    Func<DrawList> Build);
