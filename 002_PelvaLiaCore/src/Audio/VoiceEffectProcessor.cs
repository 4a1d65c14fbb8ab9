/*
 * Supplies the building blocks for per-channel voice effects: a wrapping delay line with
 * fractional reads, a biquad filter, a small Schroeder reverb, a per-channel bundle that holds
 * these together with oscillator and noise state, and a holder for the selected preset and its two
 * controls. Each channel gets its own VoiceChannelState, whose reverb spread, noise seed and LFO
 * start come from the channel index. Filters are tuned with Set, which clears their history; the
 * rest of the state is cleared by Reset.
 */
namespace PelvaLia.Core.Audio;

/// <summary>
/// Circular delay line with a power-of-two capacity and fractional reads.
/// </summary>
internal sealed class VoiceDelayLine
{
    readonly float[] _buffer;
    readonly int _mask;
    int _write;

    public VoiceDelayLine(int minimumSamples)
    {
        // Rounds up to a power of two with four samples of headroom, so wrapping is a mask, not a
        // modulo; 0.12 s at 44.1 kHz asks for 5292 samples, needs at least 5296, and gets 8192.
        var capacity = 1;
        while (capacity < Math.Max(4, minimumSamples + 4)) capacity <<= 1;
        _buffer = new float[capacity];
        _mask = capacity - 1;
    }

    public int Capacity => _buffer.Length;

    public void Reset() { Array.Clear(_buffer); _write = 0; }

    public void Push(float x)
    {
        _buffer[_write] = x;
        // _write always points at the slot the next sample takes, so the newest sample sits at
        // _write - 1 and the slot at _write holds the oldest.
        _write = (_write + 1) & _mask;
    }

    /// <summary>Linear interpolation keeps pitch shifting from stepping audibly.</summary>
    public float Read(float delay)
    {
        // Clamping to Capacity - 3 keeps both interpolation taps away from the slot at _write,
        // which holds the oldest sample and is overwritten next.
        var d = Math.Min(Math.Max(0, delay), Capacity - 3);
        var p = _write - 1 - d;
        // p can be negative; flooring keeps frac in [0, 1), and masking a negative int wraps it
        // into the buffer. With _write 0 and delay 1.25, p is -2.25, index -3, frac 0.75: the taps
        // are the samples at delays 2 and 1, weighted 0.25 and 0.75.
        var index = (int)MathF.Floor(p);
        var frac = p - index;
        var a = _buffer[index & _mask];
        var b = _buffer[(index + 1) & _mask];
        return a + (b - a) * frac;
    }
}

/// <summary>RBJ biquad.</summary>
internal struct VoiceBiquad
{
    float _b0, _b1, _b2, _a1, _a2, _z1, _z2;

    public enum Kind { LowPass, HighPass, Peak, LowShelf }

    public void Set(Kind kind, double frequency, double sampleRate, double q = 0.7071, double gainDb = 0)
    {
        // Capping at 0.45 of the sample rate keeps w0 below π.
        var f = Math.Min(frequency, sampleRate * 0.45);
        var w0 = 2 * Math.PI * f / sampleRate;
        var cos = Math.Cos(w0);
        var alpha = Math.Sin(w0) / (2 * q);
        // This amplitude enters only the peak and low-shelf cases; 6 dB gives a ≈ 1.41, and low-
        // and high-pass ignore gainDb.
        var a = Math.Pow(10, gainDb / 40);

        double b0, b1, b2, a0, a1, a2;
        switch (kind)
        {
            case Kind.LowPass:
                b0 = (1 - cos) / 2; b1 = 1 - cos; b2 = (1 - cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case Kind.HighPass:
                b0 = (1 + cos) / 2; b1 = -(1 + cos); b2 = (1 + cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case Kind.Peak:
                b0 = 1 + alpha * a; b1 = -2 * cos; b2 = 1 - alpha * a;
                a0 = 1 + alpha / a; a1 = -2 * cos; a2 = 1 - alpha / a;
                break;
            default: // low-shelf
                var shelfAlpha = 2 * Math.Sqrt(a) * alpha;
                b0 = a * ((a + 1) - (a - 1) * cos + shelfAlpha);
                b1 = 2 * a * ((a - 1) - (a + 1) * cos);
                b2 = a * ((a + 1) - (a - 1) * cos - shelfAlpha);
                a0 = (a + 1) + (a - 1) * cos + shelfAlpha;
                a1 = -2 * ((a - 1) + (a + 1) * cos);
                a2 = (a + 1) + (a - 1) * cos - shelfAlpha;
                break;
        }

        // Dividing by a0 lets Run assume a unit leading denominator; clearing _z1 and _z2 means
        // every retune also drops the filter's past state.
        _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0);
        _a1 = (float)(a1 / a0); _a2 = (float)(a2 / a0);
        _z1 = _z2 = 0;
    }

    /// <summary>
    /// Transposed direct form II: _z1 and _z2 carry the two delayed partial sums between calls.
    /// </summary>
    public float Run(float x)
    {
        var y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return y;
    }
}

/// <summary>Schroeder reverberator: four damped combs into two all-passes.</summary>
internal sealed class VoiceReverb
{
    readonly float[][] _combs;
    readonly float[][] _passes;
    readonly int[] _combIndex = new int[4];
    readonly int[] _passIndex = new int[2];
    readonly float[] _combStore = new float[4];

    public float Feedback = 0.84f, Damping = 0.25f;

    public VoiceReverb(double sampleRate, int spread)
    {
        // Reference lengths are samples at 44.1 kHz, scaled to the actual rate after adding
        // spread, with at least 8 per line; at 48 kHz with spread 0 the first comb gets 1214
        // samples.
        var scale = sampleRate / 44100;
        _combs = [.. new[] { 1116, 1188, 1277, 1356 }.Select(l => new float[Math.Max(8, (int)((l + spread) * scale))])];
        _passes = [.. new[] { 556, 441 }.Select(l => new float[Math.Max(8, (int)((l + spread) * scale))])];
    }

    public void Reset()
    {
        foreach (var c in _combs) Array.Clear(c);
        foreach (var p in _passes) Array.Clear(p);
        Array.Clear(_combIndex);
        Array.Clear(_combStore);
        Array.Clear(_passIndex);
    }

    public float Run(float x)
    {
        var input = x * 0.03f;
        // The result is wet only: the dry input is never added back in.
        var reverb = 0f;

        for (var i = 0; i < 4; i++)
        {
            var buffer = _combs[i];
            var k = _combIndex[i];
            var delayed = buffer[k];
            // Each comb's feedback passes through a one-pole low-pass kept in _combStore, so
            // higher Damping dulls the tail faster.
            _combStore[i] = delayed * (1 - Damping) + _combStore[i] * Damping;
            buffer[k] = input + _combStore[i] * Feedback;
            _combIndex[i] = k + 1 == buffer.Length ? 0 : k + 1;
            reverb += delayed;
        }
        for (var i = 0; i < 2; i++)
        {
            var buffer = _passes[i];
            var k = _passIndex[i];
            var delayed = buffer[k];
            // Two all-passes in series, each storing its input plus half its delayed sample,
            // diffuse the summed comb output.
            var computed = delayed - reverb;
            buffer[k] = reverb + delayed * 0.5f;
            _passIndex[i] = k + 1 == buffer.Length ? 0 : k + 1;
            reverb = computed;
        }
        return reverb;
    }
}

internal sealed class VoiceChannelState
{
    public readonly VoiceDelayLine Pitch, Octave, Echo, Chorus, Comb;
    public readonly VoiceReverb Reverb;
    /// <summary>
    /// These are mutable struct fields, so state.Hp1.Run(x) updates the stored filter in place;
    /// copying one into a local would run on a copy and lose its history.
    /// </summary>
    public VoiceBiquad Hp1, Hp2, Lp1, Lp2, Peak, Shelf;

    public float PitchPhase, OctavePhase, Lfo, Ring, Envelope, CrushHeld;
    public uint NoiseSeed;
    public int CrushCount;
    readonly float _lfoOffset;
    readonly uint _seed;

    public VoiceChannelState(double sampleRate, double maxEchoSeconds, int channel)
    {
        // Pitch and octave lines hold 0.12 s, chorus 0.06 s and comb 0.02 s; the echo line holds
        // maxEchoSeconds plus 8 samples, and longer reads are clamped by VoiceDelayLine.Read.
        Pitch = new VoiceDelayLine((int)(sampleRate * 0.12));
        Octave = new VoiceDelayLine((int)(sampleRate * 0.12));
        Echo = new VoiceDelayLine((int)(sampleRate * maxEchoSeconds) + 8);
        Chorus = new VoiceDelayLine((int)(sampleRate * 0.06));
        Comb = new VoiceDelayLine((int)(sampleRate * 0.02));
        // Reverb lines are lengthened by 23 samples per channel, so channel 1's first comb is 1139
        // reference samples.
        Reverb = new VoiceReverb(sampleRate, channel * 23);
        // The seed is derived from the channel index, so each channel draws a different noise
        // sequence.
        _seed = unchecked((uint)(0x9E3779B9 + channel * 0x85EBCA6B));
        NoiseSeed = _seed;
        _lfoOffset = channel * 0.25f;
    }

    public void Reset()
    {
        Pitch.Reset(); Octave.Reset(); Echo.Reset(); Chorus.Reset(); Comb.Reset(); Reverb.Reset();
        PitchPhase = OctavePhase = 0;
        // The LFO returns to its per-channel start, a quarter per channel, not zero; the biquads
        // are not touched here and clear only when Set is called.
        Lfo = _lfoOffset;
        Ring = Envelope = CrushHeld = 0;
        CrushCount = 0;
    }

    public float Noise()
    {
        // xorshift32.
        var x = NoiseSeed;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        NoiseSeed = x;
        // Maps the 32-bit state to about -1 through 1: uint.MaxValue gives 1 and 2^31 gives about
        // 0.
        return (x / (float)uint.MaxValue) * 2 - 1;
    }
}

/// <summary>
/// Wet-voice preset plus its two intensity controls, written from the control surface and read on the processing thread.
/// </summary>
public sealed class VoiceEffectTargets
{
    /// <summary>
    /// Each field is volatile on its own, so a reader sees the latest write to each one but not the
    /// three as a unit: a new Effect may be read with the previous Strength.
    /// </summary>
    volatile int _effect;
    /// <summary>
    /// Setters store values as given, with no clamping; Strength starts at 0.7 and EchoSeconds at
    /// 0.35.
    /// </summary>
    volatile float _strength = 0.7f;
    volatile float _echo = 0.35f;

    /// <summary>
    /// The enum is kept as its int value and cast back on each read.
    /// </summary>
    public VoiceEffect Effect { get => (VoiceEffect)_effect; set => _effect = (int)value; }

    public float Strength { get => _strength; set => _strength = value; }

    public float EchoSeconds { get => _echo; set => _echo = value; }
}
