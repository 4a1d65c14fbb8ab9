namespace PelvaLia.Core.Audio;

/// <summary>
/// One built-in sound: its id, the title shown on its pad, its file, its kind, whether it
/// loops and its default volume. A pad takes its defaults from this on first appearance.
/// </summary>
public sealed record BuiltInSoundPad(string Id, string Title, string File, SoundPadCategory Category, bool Loops, double Volume);

/// <summary>
/// The built-in library. The titles are what a player counts through on a pad during a match,
/// so they read the way somebody says them.
/// </summary>
public static class SoundPadLibrary
{
    /// <summary>
    /// Every default in one place: id, title, file, kind, loops, volume. `DefaultPads` builds
    /// the pads from this list, and `BuiltIn` reads the defaults back by id.
    /// </summary>
    public static readonly IReadOnlyList<BuiltInSoundPad> BuiltIns = new[]
    {
        new BuiltInSoundPad("goal", "GOAL!!!", "Goal Call", SoundPadCategory.Call, false, 1),

        new BuiltInSoundPad("horn.air", "Air Horn", "Air Horn", SoundPadCategory.Horn, false, 1),
        new BuiltInSoundPad("horn.stadium", "Stadium Horn", "Stadium Horn", SoundPadCategory.Horn, false, 1),
        new BuiltInSoundPad("horn.vuvuzela", "Vuvuzela", "Vuvuzela", SoundPadCategory.Horn, false, 1),
        new BuiltInSoundPad("whistle", "Whistle", "Referee Whistle", SoundPadCategory.Horn, false, 1),

        new BuiltInSoundPad("applause.polite", "Polite Applause", "Applause - Polite", SoundPadCategory.Applause, false, 1),
        new BuiltInSoundPad("applause.warm", "Warm Applause", "Applause - Warm", SoundPadCategory.Applause, false, 1),
        new BuiltInSoundPad("applause.ovation", "Ovation", "Applause - Ovation", SoundPadCategory.Applause, false, 1),
        new BuiltInSoundPad("applause.loop", "Applause - Loop", "Applause - Loop", SoundPadCategory.Applause, true, 0.6),

        new BuiltInSoundPad("roar.calm", "Calm Crowd", "Crowd Roar - Calm", SoundPadCategory.Roar, true, 0.6),
        new BuiltInSoundPad("roar.excited", "Excited Roar", "Crowd Roar - Excited", SoundPadCategory.Roar, false, 1),
        new BuiltInSoundPad("roar.huge", "Huge Roar", "Crowd Roar - Huge", SoundPadCategory.Roar, false, 1),
        new BuiltInSoundPad("chatter", "Crowd Chatter", "Crowd Chatter", SoundPadCategory.Crowd, true, 0.5),
    };

    /// <summary>
    /// No listed id is null, so a null id finds nothing. Reset relies on this for pads that are not
    /// built in.
    /// </summary>
    public static BuiltInSoundPad? BuiltIn(string? id) =>
        BuiltIns.FirstOrDefault(b => b.Id == id);

    public static SoundPad PadFor(BuiltInSoundPad b) => new()
    {
        Id = StableId(b.Id),
        Name = b.Title,
        Path = "",
        Volume = b.Volume,
        BuiltInID = b.Id,
        Category = b.Category,
        Loops = b.Loops,
    };

    /// Every pad the sound card lays out: the built-in library, in the order it lists.
    public static List<SoundPad> DefaultPads() => BuiltIns.Select(PadFor).ToList();

    /// <summary>
    /// The stable identifier of the pad seeded from `seed`, the built-in id or the path and
    /// name of a pad put in by hand: the MD5 of "pelvalia.pad|" and the seed as UTF-8 bytes,
    /// used wherever no identifier was stored.
    /// </summary>
    private static Guid StableId(string seed) =>
        new(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("pelvalia.pad|" + seed)));

    /// <summary>
    /// The saved shelf, cleaned up. Pads keep their order and settings; a pad without a
    /// stored id gets its stable one, unknown or repeated built-ins are dropped, and a
    /// built-in missing from the shelf is added with its defaults. A pad put in by hand whose
    /// name is empty or just its file's stem gets a cleaned-up title from that stem.
    /// </summary>
    public static List<SoundPad> Normalized(IEnumerable<SoundPad> saved)
    {
        var seen = new HashSet<string>();
        var shelf = new List<SoundPad>();
        // The saved pads themselves are modified, not copies.
        foreach (var p in saved)
        {
            // A pad arriving without a stored identifier gets the stable one for its seed.
            if (!p.HasStoredId) p.Id = StableId(p.BuiltInID ?? p.Path + "|" + p.Name);
            if (p.BuiltInID is string id)
            {
                // A built-in id this library does not list is dropped, hidden or not. Repeats
                // after the first are also dropped. Only built-ins are checked for duplicates, and
                // hand-added pads are never deduplicated.
                if (BuiltIn(id) is null) continue;
                if (!seen.Add(id)) continue;
            }
            else
            {
                // A pad put in by hand with no name of its own is titled from its file's
                // name, cleaned up the same way; any other name is kept.
                var stem = StemOf(p.Path);
                if (p.Name.Length == 0 || p.Name == stem)
                {
                    var name = CleanTitle(stem);
                    // If cleaning leaves nothing, the pad keeps its existing name.
                    if (name.Length > 0) p.Name = name;
                }
            }
            shelf.Add(p);
        }
        // Missing built-ins go at the end in library order. An empty shelf comes back as exactly
        // the default pads.
        foreach (var b in BuiltIns)
            if (!seen.Contains(b.Id)) shelf.Add(PadFor(b));
        return shelf;
    }

    /// <summary>
    /// The file's name without its directory and without its last extension.
    /// </summary>
    public static string StemOf(string path)
    {
        var name = path[(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1)..];
        var dot = name.LastIndexOf('.');
        // The dot must not be the first character, so ".wav" keeps its whole name. For example,
        // "a/b/y.tar.gz" gives "y.tar".
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>
    /// A built-in pad back to the way it shipped: its built-in title, loop state and volume,
    /// keeping its id and hidden state. A pad that is not built in comes back unchanged.
    /// </summary>
    public static SoundPad Reset(SoundPad pad)
    {
        if (BuiltIn(pad.BuiltInID) is not {} b) return pad;
        // The path, name, volume, loops and category all come from the defaults. Only the id and
        // hidden state survive.
        var fresh = PadFor(b);
        fresh.Id = pad.Id;
        fresh.IsHidden = pad.IsHidden;
        return fresh;
    }

    /// <summary>
    /// What to call a pad when no title is given: underscores, hyphens and dots become
    /// spaces, runs of spaces collapse, a leading track number of up to three digits is
    /// dropped, and an all-lowercase name is title-cased. A name that already has capitals
    /// in it is left alone.
    /// </summary>
    public static string CleanTitle(string fileName)
    {
        var t = fileName.Replace('_', ' ').Replace('-', ' ').Replace('.', ' ');
        t = string.Join(' ', t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        // A space must follow the digits. A name that is only a number, or starts with four or
        // more digits, is kept whole.
        var m = System.Text.RegularExpressions.Regex.Match(t, @"^\d{1,3}\s+");
        if (m.Success && t.Length > m.Length) t = t[m.Length..];

        // Digits and spaces alone equal their lowercase form, so title-casing leaves them as they
        // are. For example, "03_crowd_roar" becomes "Crowd Roar".
        if (t == t.ToLowerInvariant())
            t = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t);
        return t;
    }

    /// <summary>
    /// The file name a pasted sound goes in as: unchanged when nothing clashes, otherwise
    /// "x 2.png", then "x 3.png" and so on until a name is free.
    /// </summary>
    public static string UniqueName(string fileNameWithExtension, Func<string, bool> exists)
    {
        if (!exists(fileNameWithExtension)) return fileNameWithExtension;
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileNameWithExtension);
        var ext = System.IO.Path.GetExtension(fileNameWithExtension);
        // This loops until `exists` returns false. For example, with "crowd.wav" taken, "crowd
        // 2.wav" is tried next. A name with no extension gets just " 2" appended.
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} {n}{ext}";
            if (!exists(candidate)) return candidate;
        }
    }
}

/// <summary>
/// The sports audio settings: the crowd ducking tuning, the pads the card lays out and how
/// fast a pad responds. Every field defaults to what it is on a fresh profile, and reading
/// them back tolerates a profile that predates them: a field that is missing or the wrong
/// shape keeps its default, and pads are normalized the way the sound library does.
/// </summary>
public sealed class SportsAudioSettings
{
    // The ranges the settings are meant to stay within.
    public const double DepthMin = -30, DepthMax = 0;
    public const double ThresholdMin = -70, ThresholdMax = -10;
    public const double AttackMin = 0.01, AttackMax = 2;
    public const double HoldMin = 0, HoldMax = 5;
    public const double ReleaseMin = 0.05, ReleaseMax = 6;
    public const double PadResponseMin = 0.08, PadResponseMax = 1;

    public bool DuckingEnabled { get; set; }
    public double DuckDepthDB { get; set; } = -12;
    public double ThresholdDB { get; set; } = -42;
    public double AttackSeconds { get; set; } = 0.15;
    public double HoldSeconds { get; set; } = 0.6;
    public double ReleaseSeconds { get; set; } = 1.2;
    public List<SoundPad> Pads { get; set; } = SoundPadLibrary.DefaultPads();
    public double PadResponseSeconds { get; set; } = 0.2;
    public bool HearPadsOnThisMac { get; set; } = true;

    /// Keys this build does not know, kept by the serializer and written back with the rest.
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    /// Dates as seconds since the reference date.
    private static readonly System.Text.Json.JsonSerializerOptions Options = Core.Json.SwiftJson.Create(Core.Json.SwiftDateStyle.ReferenceSeconds, false);

    /// <summary>
    /// Every knob is read with a fallback: a field that is missing keeps the default, and a
    /// value that is present but has the wrong shape is ignored.
    /// </summary>
    public static SportsAudioSettings FromJson(System.Text.Json.JsonElement? e)
    {
        var s = new SportsAudioSettings();
        // Null or any non-object value gives a fresh profile.
        if (e is not { ValueKind: System.Text.Json.JsonValueKind.Object } obj) return s;

        bool B(string k, bool d) => obj.TryGetProperty(k, out var v)
            && v.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? v.GetBoolean() : d;
        double N(string k, double d) => obj.TryGetProperty(k, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDouble() : d;

        s.DuckingEnabled = B("duckingEnabled", s.DuckingEnabled);
        s.DuckDepthDB = N("duckDepthDB", s.DuckDepthDB);
        s.ThresholdDB = N("thresholdDB", s.ThresholdDB);
        s.AttackSeconds = N("attackSeconds", s.AttackSeconds);
        s.HoldSeconds = N("holdSeconds", s.HoldSeconds);
        s.ReleaseSeconds = N("releaseSeconds", s.ReleaseSeconds);
        s.PadResponseSeconds = N("padResponseSeconds", s.PadResponseSeconds);
        s.HearPadsOnThisMac = B("hearPadsOnThisMac", s.HearPadsOnThisMac);

        if (obj.TryGetProperty("pads", out var ps) && ps.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            try
            {
                // If the pads fail to parse, the default pads stay. A missing pads key also keeps
                // them, without normalizing.
                var pads = System.Text.Json.JsonSerializer.Deserialize<List<SoundPad>>(ps, Options);
                if (pads != null) s.Pads = SoundPadLibrary.Normalized(pads);
            }
            catch (System.Text.Json.JsonException) {}
        }
        return s;
    }

    public System.Text.Json.JsonElement ToJson() => System.Text.Json.JsonSerializer.SerializeToElement(this, Options);

    /// <summary>
    /// Whether a pad cues: only while enabled and the monitor gain is below the threshold.
    /// </summary>
    public static bool ShouldCue(bool enabled, float monitorGain, float threshold = 0.1f)
        => enabled && monitorGain < threshold;
}

/// <summary>
/// How far the bed stands off the announcer while they speak: it moves toward the duck at
/// the attack rate while the announcer is up or was heard inside the hold, then back up at
/// the release rate. Each call passes now in seconds, whether the announcer is talking, and
/// the settings the depth and times come from, which can change between calls.
/// </summary>
public sealed class CrowdDucker
{
    public double Gain { get; private set; } = 1;
    private double _lastAt = double.NaN, _lastTalkAt = double.NaN;

    /// A level in dB as a linear gain: 0 dB is unity.
    public static double DbToGain(double db) => Math.Pow(10, db / 20);

    /// <summary>
    /// The gain now, advanced to `now` in seconds. One step blends toward the duck while the
    /// announcer is talking or was heard inside the hold - at the attack rate while it goes
    /// down, at the release rate while it comes back up.
    /// </summary>
    public double Update(double now, bool announcerTalking, SportsAudioSettings s)
    {
        // The time is stamped even while off, so re-enabling does not take one huge step across
        // the idle span.
        if (!s.DuckingEnabled) { Gain = 1; _lastAt = now; return Gain; }   // ducking off holds the level

        // The first call, or a clock that goes backwards, gives dt 0, so the gain holds.
        var dt = double.IsNaN(_lastAt) ? 0 : Math.Max(0, now - _lastAt);
        _lastAt = now;

        if (announcerTalking) _lastTalkAt = now;                        // a syllable counts as the voice
        // The check is inclusive: talk last heard at 10.0 with a 0.6 s hold keeps the duck through
        // 10.6.
        var held = !double.IsNaN(_lastTalkAt) && now - _lastTalkAt <= s.HoldSeconds;
        // Depth is capped at 0 dB so the bed is never boosted. For example, -12 dB is a gain of
        // about 0.251.
        var target = held ? DbToGain(Math.Min(0, s.DuckDepthDB)) : 1.0;
        // The attack rate applies whenever the gain is above where it is heading, and the release
        // rate whenever it is below.
        var time = target < Gain ? s.AttackSeconds : s.ReleaseSeconds; // duck at the attack rate, recover at the release rate

        if (time <= 0) Gain = target;
        else if (dt > 0) Gain += (target - Gain) * (1 - Math.Exp(-dt / Math.Max(0.001, time)));  // one exponential step
        return Gain;
    }

    /// A linear level in dBFS; silence is negative infinity.
    public static double Dbfs(float linear) => linear > 0 ? 20 * Math.Log10(linear) : double.NegativeInfinity;
}

/// <summary>
/// The sounding pads: only one instance of a pad plays at a time, playing it again restarts
/// it, and a stopped pad fades out over a third of ResponseSeconds.
/// </summary>
public sealed class SoundPadDeck
{
    /// <summary>
    /// How many pieces the response time is split into; a stop fades over one piece.
    /// </summary>
    public const int PiecesAhead = 3;

    /// The response time in seconds.
    public double ResponseSeconds { get; set; } = 0.2;

    private readonly int _sampleRate;
    private readonly List<Voice> _voices = new();
    private readonly object _lock = new();

    public SoundPadDeck(int sampleRate) => _sampleRate = sampleRate;

    /// One piece of the response time in frames, never fewer than 64.
    public int PieceFrames => Math.Max(64, (int)(_sampleRate * ResponseSeconds / PiecesAhead));

    public bool IsPlaying(Guid padId)
    {
        // A fading voice doesn't count, so a pad restarted while its old voice fades out reads as
        // playing only once.
        lock (_lock) return _voices.Any(v => v.PadId == padId && v.FadeLeft < 0);
    }

    /// True while any pad is sounding.
    public bool HasVoices { get { lock (_lock) return _voices.Count > 0; } }

    /// Play always starts the pad again from its own file: a pad already sounding stops
    /// first, so one press is always a restart. `samples` is the pad's audio, every channel
    /// the same length. Returns the token of this play.
    public Guid Play(SoundPad pad, float[][] samples)
    {
        lock (_lock)
        {
            // The lock is re-entrant, so Stop can take it again on the same thread. The old voice
            // keeps fading under the new one.
            Stop(pad.Id);
            // Volume is clamped to 0 to 1 here. The first channel must exist, because a voice's
            // length is read from it.
            var voice = new Voice(pad.Id, samples, (float)Math.Clamp(pad.Volume, 0, 1), pad.Loops);
            _voices.Add(voice);
            return voice.Token;
        }
    }

    /// A pad already sounding stops, one that is not starts. Returns whether the pad is
    /// playing after the toggle.
    public bool Toggle(SoundPad pad, Func<float[][]> load)
    {
        if (IsPlaying(pad.Id)) { Stop(pad.Id); return false; }
        Play(pad, load());
        return true;
    }

    /// Stops the pad, fading out over one piece. A fade that has already started stays as it
    /// is.
    public void Stop(Guid padId)
    {
        lock (_lock)
        {
            // The fade lasts one piece: a third of the response time.
            var cut = PieceFrames;
            // Voices already fading are skipped so their fade is not restarted.
            foreach (var v in _voices.Where(v => v.PadId == padId && v.FadeLeft < 0))
            {
                v.FadeLength = Math.Max(1, cut);
                v.FadeLeft = v.FadeLength;
            }
        }
    }

    /// Stops every sounding pad, each on its own fade.
    public void StopAll()
    {
        lock (_lock)
            foreach (var id in _voices.Select(v => v.PadId).Distinct().ToList())
                Stop(id);
    }

    /// <summary>
    /// Mixes the sounding voices into <paramref name="left"/> and <paramref name="right"/> (added
    /// to what is there) and advances them: loops wrap, a stopping voice fades out over its fade
    /// length, and ended voices are dropped. A mono pad plays on both sides.
    /// </summary>
    public void Render(Span<float> left, Span<float> right)
    {
        lock (_lock)
        {
            foreach (var v in _voices)
            {
                if (v.Total == 0) { v.FadeLeft = 0; continue; }
                var l = v.Samples[0];
                var r = v.Samples.Length > 1 ? v.Samples[1] : l;
                for (int i = 0; i < left.Length && !Ended(v); i++)
                {
                    if (v.Frame >= v.Total) v.Frame = 0;
                    float g = v.Gain;
                    if (v.FadeLeft > 0) { g *= (float)v.FadeLeft / v.FadeLength; v.FadeLeft--; }
                    left[i] += l[v.Frame] * g;
                    right[i] += r[v.Frame] * g;
                    v.Frame++;
                }
            }
            _voices.RemoveAll(Ended);
        }
    }

    /// A voice ends when a one-shot or a fading voice runs past its last frame, or when its
    /// fade has finished.
    private static bool Ended(Voice v) =>
        (v.Frame >= v.Total) && (!v.Loops || v.FadeLeft >= 0) || v.FadeLeft == 0;

    private sealed class Voice
    {
        public readonly Guid PadId, Token = Guid.NewGuid();
        public readonly float[][] Samples;
        public readonly float Gain;
        public readonly bool Loops;
        public int Frame;
        public int Total => Samples[0].Length;
        public int FadeLeft;

        /// The length of the fade in frames.
        public int FadeLength;

        public Voice(Guid padId, float[][] samples, float gain, bool loops)
        {
            PadId = padId;
            Samples = samples;
            Gain = gain;
            Loops = loops;
            // A FadeLeft of -1 means not fading. Zero means the fade is done.
            FadeLeft = -1;
            FadeLength = 1;
        }
    }
}

/// <summary>
/// One stream's output latency: a running average of the measured latency and of its mean
/// deviation, the estimate being the mean plus twice the deviation.
/// </summary>
public struct StreamLatencyStats
{
    /// Mean and deviation in seconds.
    public double Mean { get; private set; }

    public double Deviation { get; private set; }
    public int Samples { get; private set; }

    /// <summary>
    /// This is a struct, so calling Add on a copy, such as one read from a list indexer, updates
    /// only that copy.
    /// </summary>
    public void Add(double latency)
    {
        latency = Math.Max(0, latency);
        // The first sample seeds the deviation at half the latency, so the first estimate is twice
        // the latency.
        if (Samples == 0) { Mean = latency; Deviation = latency / 2; }
        else
        {
            // The deviation moves a quarter of the way and then the mean an eighth, and the
            // deviation uses the mean from before this sample. For example, a first sample of 0.04
            // gives mean 0.04, deviation 0.02 and estimate 0.08. A second sample of 0.06 leaves
            // the deviation at 0.02 and moves the mean to 0.0425.
            Deviation += (Math.Abs(latency - Mean) - Deviation) / 4;
            Mean += (latency - Mean) / 8;
        }
        Samples++;
    }

    /// The estimate: the mean plus two mean deviations.
    public readonly double Estimate => Mean + 2 * Deviation;
}

/// <summary>
/// Where the streams' output latencies are steered: every stream is held to the slowest
/// stream's estimate, never past a ceiling.
/// </summary>
public static class StreamSyncPlan
{
    /// The target is the slowest stream's estimate, never past the ceiling.
    public static double Target(IEnumerable<double> latencies, double ceiling)
    {
        // No streams, or only negative estimates, give 0. A negative ceiling counts as 0. For
        // example, estimates of 0.05 and 0.12 under a ceiling of 0.1 give 0.1.
        double slowest = 0;
        foreach (var l in latencies)
            slowest = Math.Max(slowest, l);
        return Math.Min(Math.Max(0, ceiling), slowest);
    }

    /// The hold to apply next, or null to leave it: with no hold yet the target is taken;
    /// growing only, the target is taken once it is more than a frame above the current
    /// hold; otherwise once it differs by more than half a frame.
    public static double? Next(double? current, double target, double framePeriod, bool growOnly)
    {
        // With a frame period of 1/30 s, a current hold of 0.1 and a target of 0.12, growing-only
        // returns null because 0.12 is not above 0.1333. Otherwise it returns 0.12 because the
        // difference of 0.02 is above 0.0167.
        if (current is not double current0) return target;
        if (growOnly)
            return target > current0 + framePeriod ? target : null;
        return Math.Abs(target - current0) > framePeriod / 2 ? target : null;
    }

    /// <summary>
    /// The hold a stream counts its audio by: the hold plus the sound's offset in
    /// milliseconds, never below zero.
    /// </summary>
    public static double SoundHold(double hold, double soundOffsetMs)
        => Math.Max(0, hold + soundOffsetMs / 1000);
}

/// <summary>
/// A buffer of stereo audio: its left and right samples, its length in frames, and its
/// sample rate.
/// </summary>
public sealed class AudioChunk
{
    public AudioChunk(float[] left, float[] right, int frames, int sampleRate)
        => (Left, Right, Frames, SampleRate) = (left, right, frames, sampleRate);

    public float[] Left { get; }
    public float[] Right { get; }
    public int Frames { get; }
    public int SampleRate { get; }
}

/// <summary>
/// Holds a stream's audio back by its hold: a chunk is let out once the clock passes its
/// capture time plus the hold, stamped with that time. A longer hold is made up with
/// silence, a shorter one by dropping frames off the front of what is waiting.
/// </summary>
public sealed class StreamAudioDelayLine
{
    private readonly object _lock = new();
    private readonly List<(AudioChunk chunk, double captured)> _waiting = new();
    private double _hold;
    private double _pendingSilence, _pendingSkip;
    private double? _nextStamp;

    /// <summary>
    /// The hold in seconds. Once audio has gone out, a change is carried as silence to add
    /// or frames to skip on the next push.
    /// </summary>
    public double CurrentHold { get { lock (_lock) return _hold; } }
    public void SetHold(double seconds)
    {
        seconds = Math.Max(0, seconds);
        lock (_lock)
        {
            var change = seconds - _hold;
            _hold = seconds;
            // Before anything has gone out, only the hold changes. Waiting chunks simply release
            // against the new hold, so there is no gap to fill or overlap to cut.
            if (_nextStamp is null) return;
            // A raise and a lower between pushes both accumulate, and the next push applies the
            // silence and then the skip.
            if (change > 0) _pendingSilence += change;
            else _pendingSkip += -change;
        }
    }

    /// Back to nothing waiting, pending silence and skips forgotten.
    public void Reset()
    {
        lock (_lock)
        {
            _waiting.Clear();
            _pendingSilence = _pendingSkip = 0;
            _nextStamp = null;
        }
    }

    /// A chunk let out, with the time it is due.
    public readonly record struct Released(AudioChunk Chunk, double Stamp);

    /// <summary>
    /// Takes `chunk` on at `captured` and returns what goes out at `now`, in order: pending
    /// silence first, then pending skips are dropped off the front of what waits, then every
    /// chunk whose capture time plus the hold has passed.
    /// </summary>
    public List<Released> Push(AudioChunk chunk, double captured, double now)
    {
        var outs = new List<Released>();
        lock (_lock)
        {
            _waiting.Add((chunk, captured));
            var rate = chunk.SampleRate;
            if (_pendingSilence > 0 && _nextStamp is double due)
            {
                // The silence is sized at the incoming chunk's rate and cut into pieces no longer
                // than that chunk, stamped back to back from where the last output ended. For
                // example, 0.05 s at 48000 Hz with 1024-frame chunks gives pieces of 1024, 1024
                // and 352 frames.
                var frames = (int)Math.Round(_pendingSilence * rate);
                var stamp = due;
                var piece = Math.Max(chunk.Left.Length, 1);
                while (frames > 0)
                {
                    var f = Math.Min(piece, frames);
                    outs.Add(new Released(new AudioChunk(new float[f], new float[f], f, rate), stamp));
                    stamp += (double)f / rate;
                    frames -= f;
                }
                _nextStamp = stamp;
                _pendingSilence = 0;
            }
            if (_pendingSkip > 0)
            {
                var left = (int)Math.Round(_pendingSkip * rate);
                // The skip is taken after the new chunk is queued, so it can eat into the chunk
                // just pushed. Whatever part of the skip exceeds all waiting audio is not carried
                // over, because the pending skip is zeroed below.
                while (left > 0 && _waiting.Count > 0)
                {
                    var (shelf, time) = _waiting[0];
                    if (shelf.Frames <= left) { left -= shelf.Frames; _waiting.RemoveAt(0); }
                    else
                    {
                        // Trimming the front chunk moves its capture time forward by the frames
                        // cut, so its remaining samples keep their own time and release no earlier
                        // than before. At 48000 Hz, cutting 480 frames adds 0.01 s.
                        _waiting[0] = (DropLeading(left, shelf), time + (double)left / rate);
                        left = 0;
                    }
                }
                _pendingSkip = 0;
            }

            // Only the front is tested, so chunks leave in arrival order. A chunk with an earlier
            // capture time queued behind a later one waits for it.
            while (_waiting.Count > 0 && _waiting[0].captured + _hold <= now)
            {
                var (oldest, time) = _waiting[0];
                _waiting.RemoveAt(0);
                var stamp = time + _hold;
                outs.Add(new Released(oldest, stamp));
                // The end of the last released chunk is where pending silence starts on the next
                // push.
                _nextStamp = stamp + (double)oldest.Frames / oldest.SampleRate;
            }
        }
        return outs;
    }

    /// The same chunk without its first `frames`.
    public static AudioChunk DropLeading(int frames, AudioChunk c)
    {
        var n = Math.Max(0, c.Frames - frames);
        var left = new float[n];
        var right = new float[n];
        // The frame count must not exceed the arrays' length or be negative, or Array.Copy throws.
        Array.Copy(c.Left, frames, left, 0, n);
        Array.Copy(c.Right, frames, right, 0, n);
        return new AudioChunk(left, right, n, c.SampleRate);
    }
}
