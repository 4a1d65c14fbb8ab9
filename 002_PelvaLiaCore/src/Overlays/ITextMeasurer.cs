namespace PelvaLia.Core.Overlays;

/// <summary>Measures text the way the renderer will draw it.</summary>
public interface ITextMeasurer
{
    /// <summary>The advance width of the text in points, on one line.</summary>
    double Width(string text, FontSpec font);
    FontMetricsPts Metrics(FontSpec font);
}
