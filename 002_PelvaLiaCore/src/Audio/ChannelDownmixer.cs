using System.Numerics;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Folds a multi-channel capture into a stereo pair through separate left/right channel lists, so
/// every source can branch per-ear.
/// </summary>
public sealed class ChannelDownmixer
{
    int[] _left = [];
    int[] _right = [];

    public int[] LeftChannels => _left;
    public int[] RightChannels => _right;

    /// <summary>Builds both arrays before publishing either — the audio callback snapshots them once per block.</summary>
    public void SetRouting(IEnumerable<int> left, IEnumerable<int> right)
    {
        // Both lists are materialized before either field changes, so a caller's enumerable is
        // never walked on the audio thread.
        var leftArray = left.ToArray();
        var rightArray = right.ToArray();
        _left = leftArray;
        _right = rightArray;
    }

    public void SetRouting(InputChannelRouting routing, int channelCount) =>
        SetRouting(routing.LeftChannels(channelCount), routing.RightChannels(channelCount));

    /// <summary>One named input's slice of a device, by channel mode.</summary>
    public void SetNamedInput(NamedInput input, int channelCount) =>
        SetRouting(
            input.Channels.Where(p => p.Key <= channelCount && p.Value is InputChannelMode.Left or InputChannelMode.Mono).Select(p => p.Key),
            input.Channels.Where(p => p.Key <= channelCount && p.Value is InputChannelMode.Mono or InputChannelMode.Right).Select(p => p.Key));

    /// <summary>Deinterleaved channel planes → both destinations. <paramref name="channels"/>[c] is one frame per index.</summary>
    public void Downmix(ReadOnlySpan<float[]> channels, int frames, Span<float> outL, Span<float> outR)
    {
        outL[..frames].Clear(); outR[..frames].Clear();
        // Local copies keep each list fixed for the whole block even if SetRouting replaces it
        // meanwhile.
        var l = _left; var r = _right;
        // Channels are 1-based, and numbers outside 1..channels.Length are skipped. Sources are
        // summed, not averaged.
        foreach (var c in l) if (c >= 1 && c <= channels.Length) Add(channels[c - 1], outL, frames);
        foreach (var c in r) if (c >= 1 && c <= channels.Length) Add(channels[c - 1], outR, frames);
    }

    /// <summary>Interleaved hardware block → both destinations, reading channel c-1 at offset f*channelCount+c-1.</summary>
    public void DownmixInterleaved(ReadOnlySpan<float> interleaved, int channelCount, int frames, Span<float> outL, Span<float> outR)
    {
        outL[..frames].Clear(); outR[..frames].Clear();
        var l = _left; var r = _right;
        // Channel 3 of a 4-channel block at frame 2 is index 2*4+2 = 10.
        foreach (var c in l) if (c >= 1 && c <= channelCount)
                for (var f = 0; f < frames; f++) outL[f] += interleaved[f * channelCount + c - 1];
        foreach (var c in r) if (c >= 1 && c <= channelCount)
                for (var f = 0; f < frames; f++) outR[f] += interleaved[f * channelCount + c - 1];
    }

    static void Add(ReadOnlySpan<float> src, Span<float> dst, int frames)
    {
        // A plane shorter than frames contributes only its own length.
        var n = Math.Min(frames, src.Length);
        var i = 0;
        var width = Vector<float>.Count;
        // Vector-width chunks first, then the remainder one sample at a time.
        for (; i <= n - width; i += width)
            (new Vector<float>(dst.Slice(i, width)) + new Vector<float>(src.Slice(i, width))).CopyTo(dst.Slice(i, width));
        for (; i < n; i++) dst[i] += src[i];
    }
}
