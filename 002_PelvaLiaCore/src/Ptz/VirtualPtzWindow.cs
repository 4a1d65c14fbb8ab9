namespace PelvaLia.Core.Ptz;

/// <summary>
/// Crop window over a physical frame, normalized 0…1 with the CENTRE as the anchor.
/// </summary>
/// <param name="CenterX">0.5 = middle of the source.</param>
/// <param name="Size">1 = whole frame; smaller = tighter crop.</param>
public readonly record struct VirtualPtzWindow(double CenterX = 0.5, double CenterY = 0.5, double Size = 1)
{
    /// <summary>
    /// A centred window covering the whole frame, the same as the default arguments.
    /// </summary>
    public static readonly VirtualPtzWindow Full = new(0.5, 0.5, 1);
}
