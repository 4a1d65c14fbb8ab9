using Vortice.Direct3D11;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// One composited output frame, refcounted across the render thread and however many
/// consumers (<see cref="ProgramCompositor"/> sinks) are still holding it.
/// The last release returns the texture to its pool.
/// </summary>
public sealed class ProgramFrame
{
    private readonly TexturePool? _pool;
    private int _refs;

    internal ProgramFrame(TexturePool pool, ID3D11Texture2D texture,
        ID3D11RenderTargetView rtv, ID3D11ShaderResourceView srv, int width, int height)
    {
        _pool = pool;
        Texture = texture;
        Rtv = rtv;
        Srv = srv;
        Width = width;
        Height = height;
    }

    public ID3D11Texture2D Texture { get; }

    /// <summary>Internal: the render thread uses it as the render target for its own composite pass.
    /// Kept off the public surface so callers can't render into a frame another
    /// consumer is concurrently reading.</summary>
    internal ID3D11RenderTargetView Rtv { get; }

    public ID3D11ShaderResourceView Srv { get; }
    public int Width { get; }
    public int Height { get; }

    public double Timestamp { get; internal set; }
    public ProgramTarget Target { get; internal set; }
    public long Sequence { get; internal set; }

    /// <summary>
    /// This is a plain write: it is only called by the pool under its lock, before any consumer can
    /// see the frame.
    /// </summary>
    internal void Start() => _refs = 1;
    /// <summary>
    /// AddRef and Release may run on any consumer thread, so the count is changed atomically.
    /// </summary>
    public void AddRef() => Interlocked.Increment(ref _refs);

    /// <summary>Drops a reference, and returns the texture to its pool when the last one goes.
    /// A consumer that keeps the frame past its callback must <see cref="AddRef"/> first and
    /// <c>Release</c> when done.</summary>
    public void Release()
    {
        // Only the release that brings the count to zero hands the frame back. Earlier releases
        // leave it out of the pool.
        if (Interlocked.Decrement(ref _refs) == 0)
        {
            _pool?.Return(this);
        }
    }

    internal void DisposeResources()
    {
        Srv.Dispose();
        Rtv.Dispose();
        Texture.Dispose();
    }
}
