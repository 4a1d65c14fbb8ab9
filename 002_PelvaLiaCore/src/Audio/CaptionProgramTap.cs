using PelvaLia.Core.Audio;
using PelvaLia.Core.Captions;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Feeds the captions recognizer the program mix, passing a block on only when
/// CaptionMuteGate allows it for the block's master volume.
/// </summary>
public sealed class CaptionProgramTap : IProgramTap
{
    private Action<ReadOnlySpan<float>, ReadOnlySpan<float>, int> _sink;

    public CaptionProgramTap(Action<ReadOnlySpan<float>, ReadOnlySpan<float>, int> sink)
    {
        _sink = sink;
        // Reports open until the first block arrives, so a tap that has seen no audio does not
        // read as muted.
        LastGateOpen = true;
    }

    /// <summary>Did the most recent block pass CaptionMuteGate? Diagnostic.</summary>
    public bool LastGateOpen { get; private set; }

    public void OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
    {
        LastGateOpen = CaptionMuteGate.ShouldFeedRecognizer(info.MasterVolume);
        // A gated block is dropped, not held for later; the sink sees the spans only during this
        // call.
        if (LastGateOpen) _sink(left, right, info.SampleRate);
    }

    void IProgramTap.OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
        => OnProgram(left, right, in info);
}
