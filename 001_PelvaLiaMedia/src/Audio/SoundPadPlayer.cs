using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>
/// Plays sound pads into the program: a pad's file is decoded once (any format the system reads)
/// to stereo float at the mix rate and cached; the <see cref="SoundPadDeck"/> mixes the sounding
/// pads, and a pump thread writes one deck piece per piece period into the pads' mixer source.
/// </summary>
public sealed class SoundPadPlayer : IDisposable
{
    private readonly AudioMixer _mixer;
    private readonly MixerSource _source;
    private readonly SoundPadDeck _deck;
    private readonly Func<SportsAudioSettings> _sports;
    private readonly Func<string?> _outputId;
    private readonly Dictionary<string, float[][]> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Thread _pump;
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _stop;

    /// <param name="sports">The sports audio settings (pads, response time).</param>
    /// <param name="outputId">The selected output device, or null for the default.</param>
    public SoundPadPlayer(AudioMixer mixer, MixerSource padSource, SoundPadDeck deck,
        Func<SportsAudioSettings> sports, Func<string?> outputId)
    {
        _mixer = mixer;
        _source = padSource;
        _deck = deck;
        _sports = sports;
        _outputId = outputId;
        _pump = new Thread(Pump) { IsBackground = true, Name = "Sound pads" };
        _pump.Start();
    }

    /// <summary>Starts the pad, or stops it when it sounds. Returns the error to show, or null.</summary>
    public string? Toggle(SoundPad pad, Func<SoundPad, string> resolvePath)
    {
        try
        {
            _deck.Toggle(pad, () => Load(resolvePath(pad)));
            _wake.Set();
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or FormatException or System.Runtime.InteropServices.COMException)
        {
            return $"“{pad.Name}” could not be played: {e.Message}";
        }
    }

    private float[][] Load(string? path)
    {
        lock (_cache)
            if (path is not null && _cache.TryGetValue(path, out var cached)) return cached;
        if (path is null || !File.Exists(path)) throw new FileNotFoundException("The sound file is missing.", path);
        using var reader = new AudioFileReader(path);
        ISampleProvider samples = reader;
        if (samples.WaveFormat.Channels == 1) samples = new MonoToStereoSampleProvider(samples);
        else if (samples.WaveFormat.Channels > 2) samples = new MultiplexingSampleProvider([samples], 2);
        if (samples.WaveFormat.SampleRate != _mixer.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, _mixer.SampleRate);
        var left = new List<float>();
        var right = new List<float>();
        var block = new float[8192];
        int n;
        while ((n = samples.Read(block)) > 0)
            for (int i = 0; i + 1 < n; i += 2) { left.Add(block[i]); right.Add(block[i + 1]); }
        var decoded = new[] { left.ToArray(), right.ToArray() };
        lock (_cache) _cache[path] = decoded;
        return decoded;
    }

    private void Pump()
    {
        float[] l = [], r = [];
        while (!_stop)
        {
            int piece = _deck.PieceFrames;
            if (!_deck.HasVoices) { _wake.WaitOne(250); continue; }
            if (l.Length < piece) { l = new float[piece]; r = new float[piece]; }
            // The ring is kept PiecesAhead pieces ahead of the mix, so a stop is heard within the
            // response time.
            if (_source.BufferedFrames < piece * SoundPadDeck.PiecesAhead)
            {
                var ls = l.AsSpan(0, piece);
                var rs = r.AsSpan(0, piece);
                ls.Clear(); rs.Clear();
                _deck.Render(ls, rs);
                _source.Write(ls, rs);
                continue;
            }
            _wake.WaitOne(TimeSpan.FromSeconds((double)piece / _mixer.SampleRate / 2));
        }
    }

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        _pump.Join();
        _deck.StopAll();
        _wake.Dispose();
    }
}
