namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Zone-thumbnail render settings: fill colour and opacity, stroke opacity and width, JPEG quality.
/// </summary>
public sealed record ZoneThumbnailStyle(
    double FillR = 0.0, double FillG = 0.85, double FillB = 1.0, double FillA = 0.18,
    double StrokeA = 0.95,
    double StrokeWidth = 2.5,
    double JpegQuality = 0.7)
{
    /// <summary>
    /// A shared instance; as a record, variants come from Default with { ... } without changing it.
    /// </summary>
    public static readonly ZoneThumbnailStyle Default = new();
}
