using PelvaLia.Media.Graphics;
using Vortice.Direct3D11;

namespace PelvaLia.Media.Compositor;

/// <summary>Serves a picture source's pixels as a GPU texture so its effects chain can run on them like any other input.</summary>
public sealed class PictureTextures : IDisposable
{
    private System.Func<ID3D11Device?> _device;
    private readonly ImageStore _images = new();
    private readonly Dictionary<string, Entry> _entries = new();

    public PictureTextures(System.Func<ID3D11Device?> device) => _device = device;

    /// <summary>Decodes off the caller's thread and uploads on it; callers keep rendering until the texture arrives.</summary>
    public SourceTexture? Lookup(string path)
    {
        // Without a device nothing is cached and no decode starts, so a later call begins afresh.
        if (_device() is not { } device) return null;
        if (!_entries.TryGetValue(path, out var e))
            _entries[path] = e = new Entry { Decode = Task.Run(() => _images.Decode(path)) };

        if (e.Texture == null && e.Decode.IsCompletedSuccessfully && e.Decode.Result is { } img)
            e.Texture = BgraTexture.FromPixels(device, img.Bgra, img.Width, img.Height);

        return e.Texture?.Current;
    }

    public void Dispose()
    {
        foreach (var e in _entries.Values) e.Texture?.Dispose();
        _entries.Clear();
        _images.Dispose();
    }

    private sealed class Entry
    {
        public Task<DecodedImage?> Decode = null!;
        public BgraTexture? Texture;
    }
}
