namespace PelvaLia.Core.Audio;

/// <summary>
/// Capture → resample → mix write path. Equal-rate blocks write straight through with no
/// intermediate copy; anything else is run through per-channel streaming resamplers into
/// preallocated scratch. A mismatched engine rate must degrade to a resampled signal rather than
/// crash or kill the ring, so an unexpected rate builds a resampler instead of throwing.
/// </summary>
public sealed class SourceIngest
{
    readonly MixerSource _target;
    readonly int _mixRate;
    readonly Func<bool> _engineRunning;

    StreamResampler? _left;
    StreamResampler? _right;
    int _currentRate;
    float[] _l = [], _r = [], _ol = [], _or = [];

    public SourceIngest(MixerSource target, int mixRate, Func<bool>? engineRunning = null)
    {
        _target = target;
        _mixRate = mixRate;
        _engineRunning = engineRunning ?? (() => true);
    }

    public long Dropped { get; private set; }

    public void Write(float[][] planar, int frames, int inputRate)
    {
        if (frames <= 0 || planar.Length == 0) return;
        if (!_engineRunning()) { Dropped += frames; return; } // restart window: a producer outliving its Stop writes mid-TearDown
        // Scratch only grows, so after the largest block the steady state allocates nothing. A
        // mono capture is copied to both sides.
        if (_l.Length < frames) { _l = new float[frames]; _r = new float[frames]; }

        // Bridge float[][]→float[] (one short memcpy); the stack has no Span<float>[] to pass straight down.
        planar[0].AsSpan(0, frames).CopyTo(_l);
        (planar.Length > 1 ? planar[1] : planar[0]).AsSpan(0, frames).CopyTo(_r);

        // Rates are ints, so this is exact equality.
        if (Math.Abs(inputRate - _mixRate) < 0.5)
        {
            _target.Write(_l.AsSpan(0, frames), _r.AsSpan(0, frames));
            return;
        }
        // A rate change replaces both resamplers, discarding their streaming state.
        if (_left is null || _currentRate != inputRate)
        {
            // Size to the block rather than a fixed cap: blocks larger than the resampler's own cap
            // are fed in full (see StreamResampler.Process on the full-block rule).
            _left = new StreamResampler(inputRate, _mixRate, Math.Max(frames, 8192));
            _right = new StreamResampler(inputRate, _mixRate, Math.Max(frames, 8192));
            _currentRate = inputRate;
        }
        var outFrames = StreamResampler.OutputCapacity(frames, inputRate, _mixRate) + 8;
        if (_ol.Length < outFrames) { _ol = new float[outFrames]; _or = new float[outFrames]; }
        var produced = _left.Process(_l.AsSpan(0, frames), _ol);
        // Both sides use the left side's produced count. The two resamplers are always created
        // together with the same rates and capacity and fed the same frame count.
        _right!.Process(_r.AsSpan(0, frames), _or);
        _target.Write(_ol.AsSpan(0, produced), _or.AsSpan(0, produced));
    }

    public void WriteMono(float[] mono, int frames, int inputRate) => Write([mono], frames, inputRate);
}
