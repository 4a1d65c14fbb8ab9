using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Routes captured input: one legacy path and/or many independent named inputs,
/// metering every input and feeding ISO recorders. Structural changes run only
/// while the capture stream is stopped.
/// </summary>
public sealed class InputPipeline
{
    private readonly AudioMixer _mixer;
    private readonly int _rate;
    private readonly AudioTimings _timings;
    private IIsoAudioSink? _iso;
    private MixerSource? _main;
    private float? _mainVolumeBeforeNamed;
    private TimeSpan _clock;
    /// <summary>
    /// volatile so NamedInputsActive reads see the latest Configure result without a lock.
    /// </summary>
    private volatile bool _namedActive;
    /// <summary>True while at least one named path is live — the legacy main source sits muted then (named inputs own the signal chain).</summary>
    public bool NamedInputsActive => _namedActive;

    private readonly ChannelDownmixer _legacy = new();
    private readonly StereoMeter _meter = new(1.5, 20.0);
    private float[] _l = Array.Empty<float>();
    private float[] _r = Array.Empty<float>();
    private NamedPath[] _named = Array.Empty<NamedPath>();
    private IInputTap[] _taps = Array.Empty<IInputTap>();

    public Func<NamedInput, ChainParams> NamedChainResolver { get; set; } = n => ChainResolver.Resolve(n.ProfileValue, null, true, 0d);

    /// <summary>
    /// Example form: "input:" plus the uppercase hyphenated GUID. The same key names both the mixer
    /// source and the ISO stream.
    /// </summary>
    public static string IsoKey(Guid id) => "input:" + id.ToString("D").ToUpperInvariant();

    public int ChannelCount { get; private set; } = 2;

    public InputPipeline(AudioMixer mixer, AudioTimings? timings = null)
    {
        _mixer = mixer;
        _rate = mixer.SampleRate;
        _timings = timings ?? AudioTimings.Default;
    }

    /// <summary>Legacy/main path meter; named inputs have their own, see <see cref="NamedMeter"/>.</summary>
    public StereoMeter Meter => _meter;

    /// <summary>The legacy "main" mixer input (always registered so its state persists across configs); muted when named inputs are active.</summary>
    public MixerSource? Main => _main;

    public void SetIso(IIsoAudioSink? sink) => _iso = sink;

    /// <summary>
    /// The array is replaced rather than mutated, so a foreach in OnCapture works over a snapshot
    /// while taps are added or removed.
    /// </summary>
    public void AddTap(IInputTap tap) => _taps = _taps.Append(tap).ToArray();
    public void RemoveTap(IInputTap tap) => _taps = _taps.Where(t => !ReferenceEquals(t, tap)).ToArray();

    /// <summary>Called while the capture stream is stopped.</summary>
    public void Configure(int channelCount, InputChannelRouting routing, NamedInputSet? named, int maxBlockFrames)
    {
        ChannelCount = Math.Max(1, channelCount);
        // Buffers only grow, never shrink. OnCapture clamps frames to their length.
        if (_l.Length < maxBlockFrames) { _l = new float[maxBlockFrames]; _r = new float[maxBlockFrames]; }
        _legacy.SetRouting(routing, ChannelCount);

        // Tear down the prior generation of named paths by key — never reuse a downmixer across configure calls.
        foreach (var p in _named) _mixer.RemoveSource(p.Source.Key);
        _named = Array.Empty<NamedPath>();
        _namedActive = false;

        // Named paths are built only for more than one named input on a device with more than two
        // channels. Otherwise the legacy path alone feeds the mixer.
        if (named != null && named.Inputs.Count > 1 && ChannelCount > 2)
        {
            var list = new List<NamedPath>();
            foreach (var ni in named.Sorted)
            {
                var path = new NamedPath
                {
                    Input = ni,
                    Source = _mixer.AddSource(IsoKey(ni.Id), SourceKind.NamedInput),
                    L = new float[maxBlockFrames],
                    R = new float[maxBlockFrames]
                };
                path.Mix.SetNamedInput(ni, ChannelCount);
                // Gain is clamped to 0..1 here and in ApplyNamedInput.
                path.Source.Volume = Math.Clamp(ni.Gain, 0f, 1f);
                path.Source.Muted = ni.IsMuted;
                path.Source.UseChain = true;
                path.Source.Chain.Apply(NamedChainResolver(ni));
                list.Add(path);
            }
            _named = list.ToArray();
            _namedActive = true;
        }

        // The legacy "main" source is ALWAYS registered so its state persists
        // across configs. Muted while named inputs own the chain.
        _main ??= _mixer.AddSource("main", SourceKind.HardwareInput);
        // Zeroed while named inputs are active. Otherwise the volume held before that is restored.
        if (_namedActive) { _mainVolumeBeforeNamed ??= _main.Volume; _main.Volume = 0f; }
        else if (_mainVolumeBeforeNamed is { } prior) { _main.Volume = prior; _mainVolumeBeforeNamed = null; }
    }

    /// <summary>Push a named-input edit (gain/mute/chain/downmix) without a full reconfigure.</summary>
    public void ApplyNamedInput(NamedInput input)
    {
        foreach (var p in _named)
        {
            // Only the path with a matching Id is updated. An unknown Id is a no-op.
            if (p.Input.Id != input.Id) continue;
            p.Input = input;
            p.Source.Volume = Math.Clamp(input.Gain, 0f, 1f);
            p.Source.Muted = input.IsMuted;
            p.Source.Chain.Apply(NamedChainResolver(input));
            p.Mix.SetNamedInput(input, ChannelCount);
        }
    }

    public void ApplyRouting(InputChannelRouting routing) => _legacy.SetRouting(routing, ChannelCount);

    /// <summary>Per-named-input mixer sources.</summary>
    public IReadOnlyList<MixerSource> NamedSources => _named.Select(p => p.Source).ToArray();

    /// <summary>Voice-band meter state for a named input. Null if not a live named path.</summary>
    public (float BandRms, float Ratio)? NamedVoice(Guid id)
        => _named.FirstOrDefault(p => p.Input.Id == id)?.Source.Band is { } b ? (b.BandRms, b.Ratio) : null;

    /// <summary>Per-named-input downmix meter. Null if not a live named path.</summary>
    public StereoMeter? NamedMeter(Guid id) => _named.FirstOrDefault(p => p.Input.Id == id)?.Meter;

    public void OnCapture(ReadOnlySpan<float> interleaved, int frames)
    {
        // _main is null until the first Configure, so capture before that is dropped.
        if (frames <= 0 || _main is null) return;
        if (frames > _l.Length) frames = _l.Length;   // never exceed the pre-sized buffers
        // Example: 480 frames at 48000 Hz gives 10 ms. _clock advances by captured audio time, not
        // the wall clock.
        var dt = (double)frames / _rate;
        _clock += TimeSpan.FromSeconds(dt);
        int ch = ChannelCount;

        ReadOnlySpan<float> left, right;

        if (_namedActive)
        {
            // Named paths feed the mixer; the legacy path stays metered but feeds only its meter/taps/ISO.
            foreach (var p in _named)
            {
                var l = p.L.AsSpan(0, frames);
                var r = p.R.AsSpan(0, frames);
                p.Mix.DownmixInterleaved(interleaved, ch, frames, l, r);
                p.Meter.Update(l, r, dt, _clock, _timings.InputActivityStampInterval);
                _iso?.Submit(IsoKey(p.Input.Id), l, r, _rate);
                p.Source.Write(l, r);
            }
            // The legacy downmix still runs so the main meter, taps and the "main" ISO stream keep
            // receiving input.
            _legacy.DownmixInterleaved(interleaved, ch, frames, _l.AsSpan(0, frames), _r.AsSpan(0, frames));
        }
        else if (ch > 2)
        {
            _legacy.DownmixInterleaved(interleaved, ch, frames, _l.AsSpan(0, frames), _r.AsSpan(0, frames));
        }
        else
        {
            // One or two channels are copied directly. Mono is duplicated into the right buffer.
            for (int i = 0; i < frames; i++) { _l[i] = interleaved[ch * i]; _r[i] = ch > 1 ? interleaved[ch * i + 1] : _l[i]; }
        }

        left = _l.AsSpan(0, frames);
        right = _r.AsSpan(0, frames);
        // With one channel the meter gets a default right span instead of the duplicated copy.
        _meter.Update(left, ch == 1 ? default : right, dt, _clock, _timings.InputActivityStampInterval);

        foreach (var t in _taps) t.OnInput(left, right, _rate);
        _iso?.Submit("main", left, right, _rate);

        // The main source is written only without named paths, so the same capture never reaches
        // the mixer twice.
        if (!_namedActive) _main.Write(left, right);
    }

    private sealed class NamedPath
    {
        public NamedInput Input = null!;
        public MixerSource Source = null!;
        public ChannelDownmixer Mix = new();
        public StereoMeter Meter = new(1.5, 20.0);
        public float[] L = Array.Empty<float>();
        public float[] R = Array.Empty<float>();
    }
}
