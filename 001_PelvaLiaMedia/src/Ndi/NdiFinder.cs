using System.Runtime.InteropServices;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Ndi;

/// <summary>
/// Watches the network for NDI sources, polling the finder on a timer and keeping the
/// last list it saw.
/// </summary>
public sealed partial class NdiFinder : IDisposable
{
    private readonly NdiTimings _timings;
    private IntPtr _find;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Raised only when the set changes; a mere reordering does not count.
    /// </summary>
    public event Action<IReadOnlyList<DiscoveredNdiSource>>? SourcesChanged;

    private IReadOnlyList<DiscoveredNdiSource> _last = Array.Empty<DiscoveredNdiSource>();

    public NdiFinder(NdiTimings timings) =>_timings = timings;

    public bool IsRunning => _find != IntPtr.Zero;
    public IReadOnlyList<DiscoveredNdiSource> Current => _last;


    public unsafe bool Start()
    {
        // A repeated Start keeps the one finder and adds no further runtime reference.
        if (_find != IntPtr.Zero) return true;

        // Each successful Start holds exactly one runtime reference. The reference is given back
        // when the finder cannot be created.
        if (!NdiRuntime.Acquire()) return false;

        var settings = new NdiNative.FindCreate { ShowLocalSources = 1, PGroups = null, PExtraIps = null };
        _find = NdiNative.NDIlib_find_create_v2(&settings);
        if (_find == IntPtr.Zero)
        {
            NdiRuntime.Release();
            return false;
        }

        _timer = new System.Threading.Timer(
            _ => Poll(), null, TimeSpan.Zero, TimeSpan.FromSeconds(_timings.FinderPollSeconds));
        return true;
    }

    public void Stop()
    {
        // The timer goes first so that no new poll is scheduled against the handle destroyed
        // below.
        _timer?.Dispose();
        _timer = null;
        if (_find == IntPtr.Zero) return;
        NdiNative.NDIlib_find_destroy(_find);
        _find = IntPtr.Zero;
        NdiRuntime.Release();
    }

    public void Dispose() => Stop();
}
