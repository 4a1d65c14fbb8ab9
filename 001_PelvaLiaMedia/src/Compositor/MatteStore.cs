/*
 * Keeps one entry per layer id holding that layer's latest segmentation matte as a single-channel
 * texture. Request runs on the caller's thread and first uploads any matte a background task has
 * finished. It then starts a new segmentation on the thread pool from a CPU copy of the frame, but
 * only when a frame is given, no run is active and the interval has elapsed. The worker only
 * writes Pending, while texture creation and upload stay on the calling thread. Version counts
 * uploads and is what callers compare to detect a changed matte.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Vision;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace PelvaLia.Media.Compositor;

/// <summary>Runs source segmentation off the composer thread and keeps each layer's latest matte as a texture.</summary>
public sealed class MatteStore : IDisposable
{
    private System.Func<IPersonMatteProvider?> _provider;
    private readonly Dictionary<Guid, Entry> _entries = new();

    public MatteStore(System.Func<IPersonMatteProvider?> provider) => _provider = provider;

    /// <summary>Bumps whenever a layer's matte image changes, so composites can be treated as moving.</summary>
    public long VersionOf(Guid id) => _entries.TryGetValue(id, out var e) ? e.Version : 0;

    /// <summary>Uploads any finished matte and, at most every <paramref name="intervalSeconds"/>, starts a new one.</summary>
    public ID3D11ShaderResourceView? Request(ID3D11Device device, Guid id, IVideoFrame? frame, double now, double intervalSeconds)
    {
        if (!_entries.TryGetValue(id, out var e)) _entries[id] = e = new Entry();

        // Reading Pending once and clearing it hands the finished matte to this thread. A matte
        // written after this read is uploaded on a later call.
        var done = e.Pending;
        if (done != null)
        {
            e.Pending = null;
            Upload(device, e, done);
        }

        // With intervalSeconds 0.5 and LastStart 10.0, a call at 10.3 starts nothing and a call at
        // 10.5 starts a run. LastStart is set even when the CPU copy fails, so the retry waits a
        // full interval.
        if (frame != null && (e.Running == null || e.Running.IsCompleted) && now - e.LastStart >= intervalSeconds)
        {
            var provider = _provider();
            if (provider != null)
            {
                e.LastStart = now;
                if (frame.ReadCpuCopy() is { } copy)
                {
                    e.Running = Task.Run(() =>
                    {
                        // If segmentation throws, Pending stays unset and the previous matte
                        // remains in use.
                        try { e.Pending = provider.Segment(copy); }
                        catch (Exception) { }
                    });
                }
            }
        }

        return e.Srv;
    }

    private static unsafe void Upload(ID3D11Device device, Entry e, PersonMatte m)
    {
        // Empty mattes, or ones with too little alpha data, are ignored and Version stays
        // unchanged.
        if (m.Width <= 0 || m.Height <= 0 || m.Alpha.Length < m.Width * m.Height) return;

        // The texture and view are rebuilt only when the matte size changes.
        if (e.Tex == null || e.W != m.Width || e.H != m.Height)
        {
            e.Srv?.Dispose();
            e.Tex?.Dispose();
            e.Tex = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)m.Width,
                Height = (uint)m.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
            });
            e.Srv = device.CreateShaderResourceView(e.Tex);
            e.W = m.Width;
            e.H = m.Height;
        }

        fixed (byte* p = m.Alpha)
            device.ImmediateContext.UpdateSubresource(e.Tex, 0, null, (IntPtr)p, (uint)m.Width, 0);
        e.Version++;
    }

    public void Forget(Guid id)
    {
        if (!_entries.Remove(id, out var e)) return;
        e.Srv?.Dispose();
        e.Tex?.Dispose();
    }

    public void Dispose()
    {
        foreach (var e in _entries.Values)
        {
            e.Srv?.Dispose();
            e.Tex?.Dispose();
        }
        _entries.Clear();
    }

    private sealed class Entry
    {
        public ID3D11Texture2D? Tex;
        public ID3D11ShaderResourceView? Srv;
        public int W, H;
        public volatile PersonMatte? Pending;
        public Task? Running;
        public long Version;
        /// <summary>
        /// Negative infinity makes the first eligible request always pass the interval check.
        /// </summary>
        public double LastStart = double.NegativeInfinity;
    }
}
