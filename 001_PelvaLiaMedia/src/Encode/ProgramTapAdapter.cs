/*
 * Copies each program block's left and right spans into one new interleaved array (L, R, L, R) and
 * passes it to the sink as a two-channel AudioBuffer. The buffer carries the block's sample rate
 * and its timestamp in seconds.
 */
using PelvaLia.Core.Audio;
using PelvaLia.Core.Recording;

namespace PelvaLia.Media.Encode;

// Interleaves the program mix's left/right blocks into stereo buffers for the recorder.
public sealed class ProgramTapAdapter : IProgramTap
{
    private readonly Action<AudioBuffer> _sink;

    public ProgramTapAdapter(Action<AudioBuffer> sink)
    {
        _sink = sink;
    }

    public void OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
    {
        var interleaved = new float[left.Length * 2];
        for (int i = 0; i < left.Length; i++)
        {
            interleaved[i * 2] = left[i];
            interleaved[i * 2 + 1] = right[i];
        }
        _sink(new AudioBuffer(interleaved, info.SampleRate, 2, info.Timestamp.TotalSeconds));
    }
}
