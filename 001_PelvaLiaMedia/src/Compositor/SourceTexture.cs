using Vortice.Direct3D11;

namespace PelvaLia.Media.Compositor;

/// <summary>One resolved layer source, drawn by the renderer. Width/Height are the
/// SOURCE's, not where the layer lands.</summary>
/// <param name="View">The shader resource view to sample from.</param>
public readonly record struct SourceTexture(ID3D11ShaderResourceView View, int Width, int Height);
