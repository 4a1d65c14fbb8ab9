using System.Collections.Generic;
using PelvaLia.Media.Compositor;
using Vortice.Direct3D11;

namespace PelvaLia.Media.Graphics;

/// <summary>
/// A supplier of real-time GPU image content the compositor binds as image tracks. The
/// registry iterates registered sources rather than branching per kind; a source
/// returns false for a key it does not own.
/// </summary>
public interface ILiveTextureSource
{
    /// <summary>True when this source serves the given <c>SourceTexture.Key</c> (scheme prefix).</summary>
    bool Handles(string key);

    /// <summary>
    /// Resolves the key to a GPU texture for this frame, or false while the content
    /// decodes / reconnects.
    /// </summary>
    bool TryResolve(ID3D11Device device, string key, out SourceTexture texture);

    /// <summary>Releases cached state for keys no longer active (e.g. deactivated aux scene).</summary>
    void Retain(IReadOnlySet<string> activeKeys);
}
