using System.Globalization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Audio;

/// <summary>
/// What the separate audio recording files are called, and which format they are written in.
/// </summary>
public static class SeparateAudioNaming
{
    /// <summary>The file extension for a format.</summary>
    public static string Extension(string format) => format.ToUpperInvariant() switch
    {
        "WAV" => "wav",
        _ => "m4a",
    };

    /// <summary>
    /// What the encoder will actually write: ALAC that is not supported falls back to WAV.
    /// </summary>
    public static string EffectiveFormat(string raw, Func<string, bool> supports)
    {
        // The format is normalized before asking, so "mp3" is checked as AAC.
        var normal = NormalizedFormat(raw);
        if (supports(normal)) return normal;
        // Only ALAC has a fallback. An unsupported AAC or WAV is returned unchanged.
        return normal == "ALAC" ? "WAV" : normal;
    }

    /// <summary>What a picked value is stored as; anything unknown becomes AAC.</summary>
    public static string NormalizedFormat(string raw) => (raw ?? "AAC").ToUpperInvariant() switch
    {
        "MP3" => "AAC",
        "ALAC" => "ALAC",
        "WAV" => "WAV",
        _ => "AAC",
    };

    /// <summary>The full mix, one file either way. <c>processed</c> is the layer's existence, named.</summary>
    public static string MixFile(DateTime when, bool processed, string format)
        => $"Snap Audio-{Stamp(when)}-{(processed ? "processed" : "raw")}.{Extension(NormalizedFormat(format))}";

    /// <summary>One ISO track, named after its input with unsafe path characters replaced.</summary>
    public static string IsoFile(DateTime when, string displayName)
    {
        var safe = displayName;
        // Each path-unsafe character becomes '-', so "Host: Mic/1" gives "Host- Mic-1".
        foreach (var c in new[] { '/', ':', '\\', '*', '?', '"', '<', '>', '|' })
            safe = safe.Replace(c, '-');
        // ISO tracks are always .m4a, matching the AAC they are opened with.
        return $"Snap Audio-{Stamp(when)}-{safe}.m4a";
    }

    /// <summary>
    /// Hyphens stand in for the time colons so the stamp fits in a file name. Invariant culture
    /// keeps the digits and calendar fixed.
    /// </summary>
    private static string Stamp(DateTime d)
        => d.ToString("yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture);
}

/// <summary>
/// One AAC file per armed input, opened on the first audio submitted for it.
/// </summary>
/// <remarks>The arming is the set of keys the engine published when recording began.</remarks>
public sealed class IsoAudioRecorder(
    IAudioFileSinkFactory factory, string folder, DateTime stamp,
    IReadOnlyDictionary<string, string> armedKeysWithNames) : IIsoAudioSink, IDisposable
{
    private readonly IAudioFileSinkFactory _factory = factory;
    private readonly string _folder = folder;
    private readonly DateTime _stamp = stamp;
    /// <summary>
    /// Copied, so the armed set is fixed at construction and the lookup outside the lock in Submit
    /// never meets a write.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(armedKeysWithNames);
    private readonly Dictionary<string, IAudioFileSink?> _open = [];
    private readonly HashSet<string> _failed = [];
    private readonly object _lock = new();
    private bool _disposed;

    /// <summary>Kbit/s for each file.</summary>
    public int BitrateKbps { get; set; } = 192;
    public IReadOnlyCollection<string> ArmedKeys => _names.Keys;

    /// <summary>What was armed and could not be written, so the menu is not left claiming a file.</summary>
    public IEnumerable<string> FailedKeys { get { lock (_lock) return [.. _failed]; } }

    public void Submit(string key, ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        if (!_names.TryGetValue(key, out var name)) return;
        lock (_lock)
        {
            if (_disposed) return;
            if (_failed.Contains(key)) return;                       // do not reopen what failed
            if (!_open.TryGetValue(key, out var file))
            {
                // The first submission's sample rate fixes the file's rate. Later rates are not
                // checked.
                file = _factory.Open(Path.Combine(_folder,
                    SeparateAudioNaming.IsoFile(_stamp, name)), "AAC", sampleRate, 2, BitrateKbps);
                _open[key] = file;
                // A failed open is recorded, so it is never retried.
                if (file is null) _failed.Add(key);
            }
            if (file is null) return;
            // Only IOException is handled here. Any other exception leaves the file open and
            // propagates.
            try { file.Write(left, right); }
            catch (IOException)
            {
                _failed.Add(key);
                file.Dispose();
                // The null entry stays so Dispose skips this key.
                _open[key] = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Disposing under the lock means no Submit is mid-write on these files.
            foreach (var f in _open.Values) f?.Dispose();
            _open.Clear();
            _disposed = true;
        }
    }
}
