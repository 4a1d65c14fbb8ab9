/*
 * Applies a stereo room reverb in place: both channels are summed into a mono send, optionally
 * predelayed, run through eight parallel damped feedback combs per side and then four series
 * allpasses, and the two wet outputs are cross-mixed by width into the dry signal. SetPreset
 * rebuilds every delay line from the preset voicing scaled to the sample rate, which also empties
 * the tail; Reset uses that to flush state. With Enabled off or wet at zero, Process leaves the
 * buffers untouched.
 */
using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Room-sim reverb: a Freeverb/JVerb-class network — 8 lowpass-damped feedback combs + 4 allpass per
/// channel, right tunings +23 (stereo spread), fixed wet ×3 scalar (SRS AUD-4.13).
/// Render-thread only; Enabled/Preset/WetDryPercent are plain settings.
/// </summary>
public sealed class Reverb
{
    // Freeverb base tunings at 44.1 kHz (scaled ×rate/44100 for other rates).
    private static readonly int[] CombTunings = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
    private static readonly int[] AllpassTunings = { 556, 441, 341, 225 };
    /// <summary>
    /// Added to every right-side length so the two channels' delays differ and decorrelate.
    /// </summary>
    private const int StereoSpread = 23;
    private const float FixedGain = 0.015f;   // mono sum is 2×mix; Freeverb-style input gain
    private const float WetScale = 3f;        // matters only with Enabled on, per spec

    private readonly double _sampleRate;
    private readonly Comb[] _combL = new Comb[8], _combR = new Comb[8];
    private readonly Allpass[] _apL = new Allpass[4], _apR = new Allpass[4];
    private float[] _pre = new float[1];
    private int _prePos;
    private float _wet = 0.30f, _width = 1f;

    public Reverb(double sampleRate)
    {
        _sampleRate = sampleRate;
        SetPreset(ReverbPresets.DefaultPreset);
    }

    public bool Enabled { get; set; }
    public int Preset { get; private set; } = -1;
    public float WetDryPercent
    {
        get => _wet * 100f;
        // Clamped, so 150 stores 1.0 and reads back as 100.
        set => _wet = Math.Clamp(value, 0f, 100f) / 100f;
    }

    public void SetPreset(int preset)
    {
        preset = Math.Clamp(preset, 0, ReverbPresets.Count - 1);
        // Re-selecting the current preset is a no-op that keeps the tail; Reset gets around this.
        if (preset == Preset) return;
        Preset = preset;
        var v = ReverbPresets.Voicing(preset);
        // E.g. Medium Room at 48 kHz: 48000/44100 × 0.75 ≈ 0.816, so the first left comb gets 911
        // samples and the right 1139 × 0.816 → 929.
        float scale = (float)(_sampleRate / 44100.0) * v.DelayScale;
        for (int i = 0; i < 8; i++)
        {
            // Lengths have a floor of 8 samples however small the scale.
            _combL[i] = new Comb(Math.Max(8, (int)(CombTunings[i] * scale)));
            _combR[i] = new Comb(Math.Max(8, (int)((CombTunings[i] + StereoSpread) * scale)));
            // Feedback spans 0.28 to about 0.94 from room size and damping is scaled to 0–0.4;
            // Medium Room gives 0.665 and 0.2.
            _combL[i].Set(0.28f + v.RoomSize * 0.70f, v.Damping * 0.4f);
            _combR[i].Set(0.28f + v.RoomSize * 0.70f, v.Damping * 0.4f);
        }
        for (int i = 0; i < 4; i++)
        {
            _apL[i] = new Allpass(Math.Max(8, (int)(AllpassTunings[i] * scale)));
            _apR[i] = new Allpass(Math.Max(8, (int)((AllpassTunings[i] + StereoSpread) * scale)));
        }
        _width = v.Width;
        // Milliseconds to samples: 18 ms at 48 kHz gives 864; a zero pre-delay gives length 1,
        // which Process skips.
        _pre = new float[Math.Max(1, (int)(v.PreDelayMs / 1000.0 * _sampleRate))];
        _prePos = 0;
    }

    public void Process(Span<float> left, Span<float> right)
    {
        if (!Enabled || _wet <= 0f) return; // dormant: original comb/allpass graph, no processing
        // Width 1 feeds each side only its own wet signal; width 0.9 with wet 0.3 gives wet1 0.285
        // and wet2 0.015.
        float wet1 = _wet * (_width / 2f + 0.5f);
        float wet2 = _wet * ((1f - _width) / 2f);
        float dry = 1f - _wet;
        for (int n = 0; n < left.Length; n++)
        {
            // An empty right span means mono: left feeds both halves of the send and only left is
            // written.
            float l = left[n], r = right.IsEmpty ? l : right[n];
            float input = (l + r) * FixedGain;
            if (_pre.Length > 1) // early-reflection predelay line (FLAW 6 preset voicing)
            {
                // Circular delay: read the oldest sample, then overwrite that slot with the
                // newest.
                float delayed = _pre[_prePos];
                _pre[_prePos] = input;
                _prePos = (_prePos + 1) % _pre.Length;
                input = delayed;
            }
            float outL = 0f, outR = 0f;
            for (int i = 0; i < 8; i++)
            {
                outL += _combL[i].Process(input);
                outR += _combR[i].Process(input);
            }
            for (int i = 0; i < 4; i++)
            {
                outL = _apL[i].Process(outL);
                outR = _apR[i].Process(outR);
            }
            outL *= WetScale;
            outR *= WetScale;
            left[n] = l * dry + outL * wet1 + outR * wet2;
            if (!right.IsEmpty)
                right[n] = r * dry + outR * wet1 + outL * wet2;
        }
    }

    public void Reset()
    {
        int p = Preset;
        // Clearing Preset forces SetPreset past its same-preset check, so all delay lines are
        // reallocated empty.
        Preset = -1;
        SetPreset(p);
    }

    private sealed class Comb
    {
        private readonly float[] _buf;
        private int _pos;
        private float _store, _feedback, _damp1, _damp2;
        public Comb(int size) => _buf = new float[size];
        public void Set(float feedback, float damp)
        {
            _feedback = feedback;
            _damp1 = damp;
            _damp2 = 1f - damp;
        }
        public float Process(float input)
        {
            float output = _buf[_pos];
            // One-pole lowpass on the recirculating signal; higher damping dulls the tail faster.
            _store = output * _damp2 + _store * _damp1; // lowpass in the feedback loop
            _buf[_pos] = input + _store * _feedback;
            if (++_pos >= _buf.Length) _pos = 0;
            return output;
        }
    }

    private sealed class Allpass
    {
        private const float Feedback = 0.5f;
        private readonly float[] _buf;
        private int _pos;
        public Allpass(int size) => _buf = new float[size];
        public float Process(float input)
        {
            float buffered = _buf[_pos];
            // Standard allpass form: flat magnitude response, only the phase is smeared.
            float output = -input + buffered;
            _buf[_pos] = input + buffered * Feedback;
            if (++_pos >= _buf.Length) _pos = 0;
            return output;
        }
    }
}
