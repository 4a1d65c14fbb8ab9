namespace PelvaLia.Media.Graphics;

public sealed partial class ImageStore
{
    /// <summary>Decoded sources, most recently used last, for the <see cref="MaxDecoded"/> cap.</summary>
    private readonly LinkedList<string> _recent = new();

    /// <summary>
    /// The decoded pixels of a source: a file path (re-decoded when its mtime changes) or a
    /// "poster:" spec rendered by <see cref="PosterProvider"/>. Null when the source cannot be
    /// read or decoded; that answer is cached too until the file changes.
    /// </summary>
    public DecodedImage? Decode(string source)
    {
        var stamp = StampOf(source);
        lock (_gate)
        {
            if (_decoded.TryGetValue(source, out var entry) && entry.stamp == stamp)
            {
                Touch(source);
                return entry.img;
            }
        }
        DecodedImage? image;
        try
        {
            image = source.StartsWith("poster:", StringComparison.Ordinal)
                ? PosterProvider?.Invoke(source)
                : File.Exists(source) ? DecodeFile(source) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SharpGen.Runtime.SharpGenException
                                       or PlatformNotSupportedException or System.Runtime.InteropServices.COMException)
        {
            image = null;
        }
        lock (_gate)
        {
            _decoded[source] = (stamp, image);
            Touch(source);
            // The least recently used decodes go first; their device bitmaps stay until Retain.
            while (_decoded.Count > Math.Max(1, MaxDecoded) && _recent.Count > 0)
            {
                _decoded.Remove(_recent.First!.Value);
                _recent.RemoveFirst();
            }
        }
        return image;
    }

    /// <summary>Marks a source most recently used. The caller holds _gate.</summary>
    private void Touch(string source)
    {
        _recent.Remove(source);
        _recent.AddLast(source);
    }
}
