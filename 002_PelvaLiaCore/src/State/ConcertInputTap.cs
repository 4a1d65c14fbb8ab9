using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;

namespace PelvaLia.Core.State;

/// <summary>
/// Feeds stereo input into one <see cref="ConcertDetector"/>: mixed to mono, with the RMS of each channel and the time from the supplied clock.
/// The mono buffer is reused and only reallocated when the block size changes.
/// </summary>
public sealed class ConcertInputTap(ConcertDetector detector, Func<double> now) : IInputTap
{
    private float[] _mono = [];

    public void OnInput(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        // An empty block returns early, which also keeps the RMS division by frames from dividing
        // by zero.
        if (!detector.IsActive || left.Length == 0)
        {
            return;
        }

        int frames = left.Length;
        if (_mono.Length != frames)
        {
            _mono = new float[frames];
        }

        double leftSum = 0d, rightSum = 0d;
        for (int i = 0; i < frames; i++)
        {
            float l = left[i];
            // A right channel shorter than left reuses the left sample, e.g. l=0.4 with no right
            // gives mono 0.4.
            float r = i < right.Length ? right[i] : l;
            _mono[i] = (l + r) * 0.5f;
            leftSum += l * l;
            rightSum += r * r;
        }

        double observed = now();
        detector.ProcessSamples(_mono, sampleRate, (float)Math.Sqrt(leftSum / frames), (float)Math.Sqrt(rightSum / frames), observed);
    }
}
