namespace PelvaLia.Core.Scenes.Templates;

/// <summary>
/// Renders a composed template picture to PNG bytes at the given scale of the 1920×1080 design
/// canvas. The app hands in the platform renderer.
/// </summary>
public interface ITemplatePictureRenderer
{
    Task<byte[]> RenderPngAsync(TemplateComposer.Picture picture, double scale, CancellationToken ct = default);
}
