using System.Runtime.InteropServices;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Ndi;

public sealed partial class NdiFinder
{
    /// <summary>Reads the finder's current sources and raises <see cref="SourcesChanged"/> when the
    /// set of (name, address) differs from the last one.</summary>
    private unsafe void Poll()
    {
        var find = _find;
        if (find == IntPtr.Zero) return;
        uint count = 0;
        var sources = NdiNative.NDIlib_find_get_current_sources(find, &count);
        var list = new List<DiscoveredNdiSource>((int)count);
        for (uint i = 0; i < count && sources != null; i++)
        {
            var name = Marshal.PtrToStringUTF8((nint)sources[i].PNdiName);
            if (string.IsNullOrEmpty(name)) continue;
            list.Add(new DiscoveredNdiSource(name, Marshal.PtrToStringUTF8((nint)sources[i].PUrlAddress) ?? ""));
        }
        var previous = _last;
        if (previous.Count == list.Count && previous.ToHashSet().SetEquals(list)) return;
        _last = list;
        SourcesChanged?.Invoke(list);
    }
}
