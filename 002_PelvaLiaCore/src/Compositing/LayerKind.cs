/*
 * Marks a layer as either a source layer or an overlay.
 */
namespace PelvaLia.Core.Compositing;

public enum LayerKind
{
    Source,
    Overlay,
}
