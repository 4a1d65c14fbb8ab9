using Vortice.DXGI;
using Vortice.Direct3D11;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// A set of GPU textures of one output size: pre-allocated up to the minimum count,
/// grown on demand up to the maximum, and recycled rather than recreated.
///
/// Optionally created shareable so a consumer on another device can open them.
/// </summary>
public sealed class TexturePool : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly int _max;
    private readonly bool _shared;
    private readonly Stack<ProgramFrame> _free = new();

    private readonly List<ProgramFrame> _all = new();

    public TexturePool(ID3D11Device device, int width, int height, int minCount, int maxCount, bool shared)
    {
        _device = device;
        Width = width;
        Height = height;
        // The cap is never below the minimum. For example, min 4 and max 2 gives a cap of 4.
        _max = Math.Max(minCount, maxCount);
        _shared = shared;
        // The minimum count is allocated up front, so the first ticks don't create textures.
        for (int i = 0; i < minCount; i++)
        {
            var f = Create();
            _all.Add(f);
            _free.Push(f);
        }
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Count is read under the same lock that Acquire grows the list under.
    /// </summary>
    public int Count { get { lock (_free) return _all.Count; } }

    private ProgramFrame Create()
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            MiscFlags = _shared ? ResourceOptionFlags.Shared : ResourceOptionFlags.None,
        };
        var tex = _device.CreateTexture2D(desc);
        return new ProgramFrame(this, tex,
            _device.CreateRenderTargetView(tex), _device.CreateShaderResourceView(tex), Width, Height);
    }

    /// <summary>Null if the pool is empty at its cap — the caller drops the tick rather than
    /// stalling the render thread.</summary>
    public ProgramFrame? Acquire()
    {
        lock (_free)
        {
            ProgramFrame f;
            // Free textures are reused first, and new ones are created only while under the cap.
            // At the cap with none free, the caller gets null.
            if (_free.Count > 0)
            {
                f = _free.Pop();
            }
            else if (_all.Count < _max)
            {
                f = Create();
                _all.Add(f);
            }
            else
            {
                return null;
            }
            f.Start();
            return f;
        }
    }

    /// <summary>
    /// Called from ProgramFrame.Release on whatever thread drops the last reference, so it takes
    /// the lock.
    /// </summary>
    internal void Return(ProgramFrame f) { lock (_free) _free.Push(f); }

    public void Dispose()
    {
        lock (_free)
        {
            // Every texture is freed, including ones consumers still hold.
            foreach (var f in _all) f.DisposeResources();
            _all.Clear();
            _free.Clear();
        }
    }
}
