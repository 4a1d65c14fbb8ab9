/*
 * Turns each audio block into a mix of the dry input and one selected voice effect, read fresh
 * each block from a shared targets object. BeginBlock snapshots the target effect, strength and
 * echo length and builds linear ramps. ProcessChannel walks each channel's samples along those
 * ramps and calls Wet for the effect's sound. EndBlock commits the ramp ends. A change of effect
 * first fades to fully dry. Only when the fade reaches zero does EndBlock swap the effect, reset
 * every channel's state and reconfigure, so the next block can fade the new effect in.
 */
using System.Buffers.Binary;
using System.Linq;

namespace PelvaLia.Core.Audio;

/// <summary>Per-block voice effect processor that crossfades through dry whenever the selected
/// effect changes. The echo delay line is sized once at the session's sample rate for the
/// longest echo; a shorter Echo just draws on part of it.</summary>
public sealed class VoiceEffectKernel
{
    /// <summary>
    /// Sizes every channel's delay lines in the constructor; BeginBlock also clamps the requested
    /// echo to this, so at 48 kHz the echo never reads past 72,000 samples.
    /// </summary>
    public const double MaxEchoSeconds = 1.5;

    readonly VoiceEffectTargets _targets;
    readonly double _sampleRate;
    /// <summary>
    /// One state per channel, clamped to between one and eight; Process uses only the first two.
    /// </summary>
    readonly VoiceChannelState[] _states;

    // Effect parameters, derived once per block from targets that are steady during one.
    VoiceEffect _current;
    /// <summary>
    /// Wet share at the end of the last block: 0 is fully dry, 1 fully wet.
    /// </summary>
    float _fade;
    float _echoSamples, _feedback, _ringStep, _lfoStep, _combDelay;

    // Whole-block snapshot.
    VoiceEffect _blockTarget;
    float _blockStrength;
    /// <summary>
    /// Ramps are linear over one block, and the end value becomes _fade in EndBlock.
    /// </summary>
    float _fadeStart, _fadeStep, _fadeEnd;   // the next block's fade starts at this one's end
    float _echoStart, _echoStep, _echoTarget;

    // Per-block parameters, derived from the strength at configure time.
    float _ratio = 1, _drive = 1, _mix = 1;
    /// <summary>
    /// Pitch-shift window in samples; Configure recomputes it as 50 ms, so 2400 at 48 kHz.
    /// </summary>
    float _window = 2400;
    float _envRelease = 0.999f;
    float _crushSteps = 256;
    int _crushHold = 1;
    /// <summary>
    /// -1 cannot equal a strength that is already set, so the first ConfigureLight after Configure
    /// always recomputes.
    /// </summary>
    float _lastStrength = -1;

    public VoiceEffectKernel(double sampleRate, VoiceEffectTargets? targets = null, int channels = 2)
    {
        _targets = targets ?? new VoiceEffectTargets();
        _sampleRate = sampleRate;
        _states = Enumerable.Range(0, Math.Clamp(channels, 1, 8))
            .Select(c => new VoiceChannelState(sampleRate, MaxEchoSeconds, c)).ToArray();
        foreach (var s in _states) s.Reset();
        // Seeds the echo ramp start; unlike later targets, this first value is not clamped.
        _echoSamples = (float)(_targets.EchoSeconds * sampleRate);
        // Starts at Off so the first block that asks for an effect fades in from dry.
        Configure(VoiceEffect.Off, _targets.Strength);
    }

    public VoiceEffect Current => _current;

    public void Process(Span<float> left, Span<float> right)
    {
        int frames = left.Length;
        if (!BeginBlock(frames)) return;
        ProcessChannel(left, _states[0]);
        // The right buffer is processed only when it matches the left's length. With a single
        // channel state, the index falls back to 0 and both buffers share it.
        if (right.Length == frames) ProcessChannel(right, _states[Math.Min(1, _states.Length - 1)]);
        EndBlock();
    }

    /// <summary>
    /// Semitones to a frequency ratio, for example 12 gives 2 and -12 gives 0.5.
    /// </summary>
    static float Semis(float s) => MathF.Pow(2f, s / 12f);

    /// <summary>
    /// Sets the heavy parameters for a newly selected effect: filter coefficients, reverb settings
    /// and fixed rates. The strength-dependent values come from ConfigureLight.
    /// </summary>
    void Configure(VoiceEffect effect, float s)
    {
        _lastStrength = s;
        double nyq = _sampleRate;
        var sr = (float)_sampleRate;
        _window = sr * 0.05f;
        // Per-sample decay factor for the walkie envelope follower, an 80 ms time constant.
        _envRelease = MathF.Exp(-1f / (sr * 0.08f));
        foreach (var st in _states)
        {
            switch (effect)
            {
                case VoiceEffect.Giant:
                    st.Shelf.Set(VoiceBiquad.Kind.LowShelf, 130, nyq, gainDb: 6);
                    st.Reverb.Feedback = 0.8f; st.Reverb.Damping = 0.35f;
                    break;
                case VoiceEffect.Monster:
                    st.Shelf.Set(VoiceBiquad.Kind.LowShelf, 160, nyq, gainDb: 6);
                    st.Lp1.Set(VoiceBiquad.Kind.LowPass, 3500, nyq);
                    break;
                case VoiceEffect.Telephone:
                    st.Hp1.Set(VoiceBiquad.Kind.HighPass, 400, nyq); st.Hp2.Set(VoiceBiquad.Kind.HighPass, 400, nyq);
                    st.Lp1.Set(VoiceBiquad.Kind.LowPass, 3200, nyq); st.Lp2.Set(VoiceBiquad.Kind.LowPass, 3200, nyq);
                    break;
                case VoiceEffect.WalkieTalkie:
                    st.Hp1.Set(VoiceBiquad.Kind.HighPass, 650, nyq); st.Hp2.Set(VoiceBiquad.Kind.HighPass, 650, nyq);
                    st.Lp1.Set(VoiceBiquad.Kind.LowPass, 2600, nyq); st.Lp2.Set(VoiceBiquad.Kind.LowPass, 2600, nyq);
                    break;
                case VoiceEffect.Megaphone:
                    st.Hp1.Set(VoiceBiquad.Kind.HighPass, 600, nyq); st.Hp2.Set(VoiceBiquad.Kind.HighPass, 600, nyq);
                    st.Lp1.Set(VoiceBiquad.Kind.LowPass, 4500, nyq); st.Peak.Set(VoiceBiquad.Kind.Peak, 1800, nyq, q: 1, gainDb: 9);
                    break;
                case VoiceEffect.Stadium: st.Reverb.Feedback = 0.84f; st.Reverb.Damping = 0.2f; break;
                case VoiceEffect.Cathedral: st.Reverb.Feedback = 0.85f + 0.08f * s; st.Reverb.Damping = 0.3f; break;
                case VoiceEffect.Underwater:
                    // Two lowpass stages around a strength-dependent cutoff.
                    float cut = 900 - 450 * s;
                    st.Lp1.Set(VoiceBiquad.Kind.LowPass, cut, nyq, q: 2);
                    st.Lp2.Set(VoiceBiquad.Kind.LowPass, cut, nyq, q: 1);
                    break;
                case VoiceEffect.Ghost: st.Hp1.Set(VoiceBiquad.Kind.HighPass, 300, nyq); st.Reverb.Feedback = 0.9f; st.Reverb.Damping = 0.2f; break;
                case VoiceEffect.Choir: st.Reverb.Feedback = 0.8f; st.Reverb.Damping = 0.3f; break;
            }
        }

        switch (effect)
        {
            // A comb delay of one period at 150 Hz, which is 320 samples at 48 kHz.
            case VoiceEffect.Robot: _combDelay = sr / 150f; break;
            case VoiceEffect.Alien: _ringStep = 600f / sr; _lfoStep = 5f / sr; break;
            case VoiceEffect.Stadium: _feedback = 0.3f; break;
            case VoiceEffect.Underwater: _lfoStep = 3.5f / sr; break;
            case VoiceEffect.Ghost: _lfoStep = 0.7f / sr; break;
            // Choir's pitch ratio is fixed here; ConfigureLight's Choir case sets only the mix.
            case VoiceEffect.Choir: _lfoStep = 0.6f / sr; _ratio = 0.5f; break;
        }
        // Forces the ConfigureLight call below to run even when the strength equals the last one.
        _lastStrength = -1;
        ConfigureLight(effect, s);
    }

    void ConfigureLight(VoiceEffect effect, float s)
    {
        // Called every block, so this early return skips recomputing while the strength is steady.
        if (s == _lastStrength) return;
        _lastStrength = s;
        float sr = (float)_sampleRate;
        switch (effect)
        {
            // At strength 0.5 this is Semis(8), about 1.587.
            case VoiceEffect.Chipmunk: _ratio = Semis(4 + 8 * s); break;
            case VoiceEffect.DeepVoice: _ratio = Semis(-(3 + 5 * s)); break;
            case VoiceEffect.Giant: _ratio = Semis(-(7 + 5 * s)); _mix = 0.2f + 0.3f * s; break;
            case VoiceEffect.Robot: _ringStep = (30 + 60 * s) / sr; _feedback = 0.5f + 0.35f * s; break;
            case VoiceEffect.Alien: _ratio = Semis(5 + 2 * s); _mix = 0.3f + 0.4f * s; break;
            case VoiceEffect.Monster: _ratio = Semis(-(6 + 4 * s)); _drive = 2 + 6 * s; break;
            case VoiceEffect.Telephone: _drive = 1.5f + 3 * s; break;
            case VoiceEffect.WalkieTalkie: _drive = 4 + 10 * s; _mix = 0.03f * s; break;
            case VoiceEffect.Megaphone: _drive = 3 + 6 * s; break;
            case VoiceEffect.Stadium: _mix = 0.2f + 0.4f * s; break;
            case VoiceEffect.Echo: _feedback = 0.25f + 0.5f * s; _mix = 0.5f + 0.3f * s; break;
            case VoiceEffect.Cathedral:
                _mix = 0.35f + 0.55f * s;
                foreach (var st in _states) st.Reverb.Feedback = 0.85f + 0.08f * s;
                break;
            case VoiceEffect.Underwater: _mix = 0.3f + 0.5f * s; break;
            case VoiceEffect.Ghost: _mix = 0.5f + 0.5f * s; break;
            case VoiceEffect.Choir: _mix = 0.25f + 0.2f * s; break;
            // At strength 0.5, each captured sample is held for 5 samples and quantised to 64
            // steps per unit.
            case VoiceEffect.EightBit: _crushHold = 2 + (int)(6 * s); _crushSteps = MathF.Pow(2, 8 - 4 * s); break;
        }
    }

    /// <summary>Whether this block needs processing at all; Off with no fade pending is passthrough.</summary>
    bool BeginBlock(int frames)
    {
        var raw = (int)_targets.Effect;
        // Effect values outside 0 to 16 are treated as Off.
        _blockTarget = raw is >= 0 and <= 16 ? (VoiceEffect)raw : VoiceEffect.Off;
        _blockStrength = Math.Clamp(_targets.Strength, 0f, 1f);
        // Passthrough only when nothing is playing, nothing is fading and nothing is requested;
        // the buffers are left untouched.
        if (_current == VoiceEffect.Off && _fade == 0 && _blockTarget == VoiceEffect.Off) return false;
        // A block fades toward dry whenever the target differs from the current effect, or the
        // current effect is Off. Example: going from Off to Echo first spends one block ramping 0
        // to 0, with Wet bypassed. EndBlock then switches to Echo, and the next block ramps 0 to
        // 1.
        _fadeEnd = _blockTarget != _current || _current == VoiceEffect.Off ? 0 : 1;
        if (_current != VoiceEffect.Off) ConfigureLight(_current, _blockStrength);
        // Guards the step division against an empty block.
        float n = Math.Max(frames, 1);
        _fadeStart = _fade; _fadeStep = (_fadeEnd - _fadeStart) / n;
        // Requests are clamped to 0.05–1.5 s, so at 48 kHz between 2400 and 72,000 samples.
        _echoTarget = (float)(Math.Clamp(_targets.EchoSeconds, 0.05f, (float)MaxEchoSeconds) * _sampleRate);
        _echoStart = _echoSamples; _echoStep = (_echoTarget - _echoStart) / n;
        return true;
    }

    /// <summary>Mixes dry and wet per sample along the block's fade and echo ramps.</summary>
    void ProcessChannel(Span<float> buffer, VoiceChannelState st)
    {
        var cur = _current;
        for (int i = 0; i < buffer.Length; i++)
        {
            float dry = buffer[i];
            // Uses i + 1 so the last sample lands exactly on _fadeEnd. With 480 frames and a fade
            // from 1 to 0, sample 0 gets 479/480 and sample 479 gets 0.
            float f = _fadeStart + _fadeStep * (i + 1);
            float wet = cur == VoiceEffect.Off ? dry : Wet(dry, st, cur, _echoStart + _echoStep * (i + 1), _blockStrength);
            // The mix is clamped to ±1 because several effects have gain above unity.
            buffer[i] = Math.Clamp(dry * (1 - f) + wet * f, -1f, 1f);
        }
    }

    void EndBlock()
    {
        _fade = _fadeEnd;
        _echoSamples = _echoTarget;
        // An effect swap happens only after a block that finished fully dry, so the reset and
        // reconfiguration are never heard mid-effect.
        if (_fade == 0 && _current != _blockTarget)
        {
            _current = _blockTarget;
            foreach (var st in _states) st.Reset();   // every candidate starts clean
            Configure(_current, _blockStrength);
        }
    }

    /// <summary>
    /// Keeps the phase in the range 0 to 1, provided each step is below 1.
    /// </summary>
    static void Advance(ref float phase, float step) { phase += step; if (phase >= 1) phase -= 1; }

    /// <summary>Two-tap delay-line pitch shift with a sin² crossfade between the taps.</summary>
    static float ShiftPitch(float x, VoiceDelayLine line, ref float phase, float ratio, float window)
    {
        line.Push(x);
        // The tap delay changes by (1 - ratio) samples per sample. With ratio 1.5, the read point
        // moves 1.5 samples per input sample, which raises the pitch by 1.5×. Floor wraps the
        // phase back into the range 0 to 1 in both directions.
        phase += (1 - ratio) / window;
        phase -= MathF.Floor(phase);
        // A second tap half a window away, so one tap is always away from the wrap point.
        float other = phase + 0.5f; if (other >= 1) other -= 1;
        float s = MathF.Sin(MathF.PI * phase);
        // sin² plus cos² is 1, so the weights sum to one. The tap at phase is silent just as it
        // wraps through 0.
        float wa = s * s, wb = 1 - wa;
        return wa * line.Read(phase * window) + wb * line.Read(other * window);
    }

    float Wet(float x, VoiceChannelState st, VoiceEffect effect, float echo, float s)
    {
        switch (effect)
        {
            case VoiceEffect.Chipmunk:
            case VoiceEffect.DeepVoice:
                return ShiftPitch(x, st.Pitch, ref st.PitchPhase, _ratio, _window);
            case VoiceEffect.Giant:
                {
                    var shifted = ShiftPitch(x, st.Pitch, ref st.PitchPhase, _ratio, _window * 1.4f);
                    var big = st.Shelf.Run(shifted);
                    // The shifted voice is shelved, then reverb at _mix is added on top of 85% of
                    // it.
                    return big * 0.85f + st.Reverb.Run(big) * _mix;
                }
            case VoiceEffect.Robot:
                Advance(ref st.Ring, _ringStep);
                float mod = x * (0.5f + 0.5f * MathF.Sin(2 * MathF.PI * st.Ring));
                // Feedback sustains the metallic ring.
                float y = mod + st.Comb.Read(_combDelay) * _feedback;
                st.Comb.Push(y);
                // Scales the output down as feedback rises, to offset the comb's gain.
                return y * (1 - _feedback * 0.5f);
            case VoiceEffect.Alien:
                Advance(ref st.Lfo, _lfoStep);
                Advance(ref st.Ring, _ringStep);
                float slow = 1 + 0.04f * MathF.Sin(2 * MathF.PI * st.Lfo);
                var ali = ShiftPitch(x, st.Pitch, ref st.PitchPhase, _ratio * slow, _window);
                // Blends the plain shifted voice with a ring-modulated copy, weighted by _mix.
                return ali * (1 - _mix) + ali * MathF.Sin(2 * MathF.PI * st.Ring) * _mix * 1.4f;
            case VoiceEffect.Monster:
                {
                    var preShelf = ShiftPitch(x, st.Pitch, ref st.PitchPhase, _ratio, _window * 1.4f);
                    var deep = st.Shelf.Run(preShelf);
                    deep = MathF.Tanh(deep * _drive) * 0.22f;
                    return st.Lp1.Run(deep);
                }
            case VoiceEffect.Telephone:
                {
                    var band = st.Lp2.Run(st.Lp1.Run(st.Hp2.Run(st.Hp1.Run(x))));
                    // Dividing by tanh(_drive) maps a full-scale band sample to 1 at any drive,
                    // before the 1.26 gain.
                    return MathF.Tanh(band * _drive) / MathF.Tanh(_drive) * 0.9f * 1.4f;
                }
            case VoiceEffect.WalkieTalkie:
                {
                    // Peak follower: it jumps to louder samples and decays by _envRelease per
                    // sample.
                    st.Envelope = Math.Max(Math.Abs(x), st.Envelope * _envRelease);
                    var bp = st.Lp2.Run(st.Lp1.Run(st.Hp2.Run(st.Hp1.Run(x))));
                    float speech = MathF.Tanh(bp * _drive) * 0.45f;
                    // Radio hiss only under speech.
                    float hiss = st.Envelope > 0.015f ? 1f : 0f;
                    return speech + st.Noise() * _mix * hiss;
                }
            case VoiceEffect.Megaphone:
                {
                    var band = st.Lp1.Run(st.Hp2.Run(st.Hp1.Run(x)));
                    return MathF.Tanh(st.Peak.Run(band) * _drive) * 0.6f;
                }
            case VoiceEffect.Stadium:
                {
                    float delayed = st.Echo.Read(echo);
                    // Feedback goes back into the line, so repeats fall by _feedback each pass.
                    st.Echo.Push(x + delayed * _feedback);
                    return x * 0.8f + st.Reverb.Run(x) * _mix * 1.5f + delayed * (0.25f + 0.35f * s);
                }
            case VoiceEffect.Echo:
                {
                    float delayed = st.Echo.Read(echo);
                    st.Echo.Push(x + delayed * _feedback);
                    // Echo keeps the dry signal at full level and adds the delayed signal at _mix.
                    return x + delayed * _mix;
                }
            case VoiceEffect.Cathedral:
                return x * (1 - 0.4f * s) + st.Reverb.Run(x) * _mix * 2;
            case VoiceEffect.Underwater:
                Advance(ref st.Lfo, _lfoStep);
                st.Chorus.Push(x);
                // The chorus read delay swings between 0.4 and 1.6 times 6 ms with the LFO.
                float depth = (float)_sampleRate * 0.006f * (1 + 0.6f * MathF.Sin(2 * MathF.PI * st.Lfo));
                var muffled = st.Lp2.Run(st.Lp1.Run(st.Chorus.Read(depth)));
                return muffled * (1.1f + 0.1f * MathF.Sin(2 * MathF.PI * st.Lfo * 3)) * (1 - _mix * 0.2f) + muffled * _mix * 0.2f;
            case VoiceEffect.Ghost:
                Advance(ref st.Lfo, _lfoStep);
                float thin = st.Hp1.Run(x) * (0.75f + 0.25f * MathF.Sin(2 * MathF.PI * st.Lfo));
                return thin * 1.2f + st.Reverb.Run(thin) * _mix * 4;
            case VoiceEffect.Choir:
                Advance(ref st.Lfo, _lfoStep);
                // Three modulated taps are three voices.
                st.Chorus.Push(x);
                float fs = (float)_sampleRate;
                // Three taps near 12, 19 and 27 ms, each swinging ±2 ms, with LFO phases a third
                // of a cycle apart.
                float spread = st.Chorus.Read(fs * (0.012f + 0.002f * MathF.Sin(2 * MathF.PI * st.Lfo)))
                    + st.Chorus.Read(fs * (0.019f + 0.002f * MathF.Sin(2 * MathF.PI * (st.Lfo + 0.33f))))
                    + st.Chorus.Read(fs * (0.027f + 0.002f * MathF.Sin(2 * MathF.PI * (st.Lfo + 0.66f))));
                // Uses its own delay line and phase, separate from the pitch shifters.
                var up = ShiftPitch(x, st.Octave, ref st.OctavePhase, _ratio, _window * 1.4f);
                return x * 0.6f + spread * _mix + up * (0.15f + 0.25f * s) + st.Reverb.Run(x) * 0.6f * s;
            case VoiceEffect.EightBit:
                // Stride decimation: keep every Nth input sample and hold it N output samples.
                if (st.CrushCount == 0) st.CrushHeld = x;
                st.CrushCount = (st.CrushCount + 1) % Math.Max(1, _crushHold);
                // Rounds to _crushSteps levels per unit, so with 64 steps 0.3 becomes 19/64.
                return MathF.Round(st.CrushHeld * _crushSteps, MidpointRounding.AwayFromZero) / _crushSteps;
            default:
                return x;
        }
    }
}
