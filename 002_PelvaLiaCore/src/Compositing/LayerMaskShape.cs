namespace PelvaLia.Core.Compositing;

// The compositor softens a Circle mask along the ellipse inscribed into the
// destination rect, and a RoundedRect mask along the rounded rectangle itself —
// so the radius matches the selection overlay, which draws `new SKRoundRect(rect,
// radius)`. A corner radius and a half-height are not the same slope.
public enum LayerMaskShape
{
    /// <summary>
    /// RoundedRect is 0, so an unset mask shape reads as RoundedRect.
    /// </summary>
    RoundedRect,
    Circle,
}
