/*
 * Turns camera source layer keys into GPU textures for the compositor. TryResolve parses the key
 * as a Guid, pulls the device and the latest frame through the supplied delegates, and lazily
 * creates one texture slot per camera. A slot is refreshed from a CPU copy only when the frame
 * sequence differs, and non-BGRA pixels are reordered first. Retain drops slots for cameras
 * outside the active set, and Dispose frees the rest.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Media.Graphics;
using Vortice.Direct3D11;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Camera source resolver: each camera gets one cached <see cref="BgraTexture"/>
/// that re-uploads only when the frame's sequence changes.
/// </summary>
public sealed class SourceTextureResolver : ICompositorTextureResolver, IDisposable
{
    sealed class Entry
    {
        public BgraTexture Texture;
        /// <summary>
        /// Starting at MinValue makes a fresh slot compare unequal to the sequence of the first
        /// frame it sees.
        /// </summary>
        public long Sequence = long.MinValue;
        public Entry(BgraTexture texture) => Texture = texture;
    }

    private Func<ID3D11Device?> _device;
    private Func<Guid, IVideoFrame?> _frameOf;
    /// <summary>
    /// Keyed by camera id. It is a plain Dictionary with no locking, shared by TryResolve, Retain
    /// and Dispose.
    /// </summary>
    readonly Dictionary<Guid, Entry> _entries;

    public SourceTextureResolver(Func<ID3D11Device?> device, Func<Guid, IVideoFrame?> frameOf)
    {
        _device = device; _frameOf = frameOf;
        _entries = new Dictionary<Guid, Entry>();
    }

    public bool TryResolve(LayerKind kind, string key, out SourceTexture texture)
    {
        texture = default;
        // Only Source layers whose key parses as a Guid are handled. Anything else returns false
        // with a default texture.
        if (kind != LayerKind.Source || !Guid.TryParse(key, out var id)) return false;
        if (_device() is not { } device) return false;
        if (_frameOf(id) is not { } frame) return false;

        // The slot is created before any pixels are read, so it stays in the dictionary even if
        // the first copy fails.
        if (!_entries.TryGetValue(id, out var entry))
            _entries[id] = entry = new Entry(new BgraTexture(device));

        // A null Current forces an upload even when the sequence is unchanged, which covers a slot
        // that has never received pixels.
        if (entry.Sequence != frame.Sequence || entry.Texture.Current is null)
        {
            if (frame.ReadCpuCopy() is not { } copy)
            {
                // No pixels available. Keep publishing what the slot last held, if anything.
                return entry.Texture.Current is { } held && Take(held, out texture);
            }

            Upload(entry, copy);
            // The sequence is recorded only after an upload, so a frame whose copy failed is tried
            // again on the next call.
            entry.Sequence = frame.Sequence;
        }

        return entry.Texture.Current is { } now && Take(now, out texture);
    }

    static bool Take(SourceTexture t, out SourceTexture texture)
    {
        texture = t;
        return true;
    }

    static void Upload(Entry entry, BgraFrame copy)
    {
        ReadOnlySpan<byte> source = copy.Data.Span;
        if (copy.Order == PixelOrder.Bgra)
        {
            entry.Texture.Update(source, copy.Width, copy.Height, copy.Stride);
            return;
        }

        // Reordered output is tightly packed: a 640-wide frame gets a stride of 2560, whatever the
        // source stride was.
        var swapped = new byte[copy.Width * copy.Height * 4];
        for (var row = 0; row < copy.Height; row++)
        {
            // Only Width*4 bytes of each source row are read, which skips any padding that Stride
            // adds.
            var src = source.Slice(row * copy.Stride, copy.Width * 4);
            for (var x = 0; x < copy.Width; x++)
            {
                var s = x * 4;
                var d = row * copy.Width * 4 + s;
                if (copy.Order == PixelOrder.Rgba) // R,G,B,A -> B,G,R,A
                {
                    swapped[d] = src[s + 2];
                    swapped[d + 1] = src[s + 1];
                    swapped[d + 2] = src[s];
                    swapped[d + 3] = src[s + 3];
                }
                else // A,R,G,B -> B,G,R,A
                {
                    swapped[d] = src[s + 3];
                    swapped[d + 1] = src[s + 2];
                    swapped[d + 2] = src[s + 1];
                    swapped[d + 3] = src[s];
                }
            }
        }

        entry.Texture.Update(swapped, copy.Width, copy.Height, copy.Width * 4);
    }

    /// <summary>
    /// Frees entries for sources that are not in the active set.
    /// </summary>
    public void Retain(IReadOnlySet<Guid> active)
    {
        // The keys are snapshotted with ToList so that removing entries does not change the
        // dictionary while it is being enumerated.
        foreach (var key in _entries.Keys.Where(k => !active.Contains(k)).ToList())
        {
            _entries[key].Texture.Dispose();
            _entries.Remove(key);
        }
    }

    public void Dispose()
    {
        foreach (var e in _entries.Values) e.Texture.Dispose();
        _entries.Clear();
    }
}
