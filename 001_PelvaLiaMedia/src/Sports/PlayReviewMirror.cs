/*
 * Renders program's view of a multi-angle play review and holds one still image for program as a
 * live texture. PlayReviewMirror opens a reader per angle and keeps the latest view-state. On
 * Render it extrapolates the shared playhead from that state's time and rate, then hands
 * ReviewMirrorFrame.Compose a per-angle picture lookup. That lookup decodes by seeking only when
 * the cached frame is too far from the target. ProgramImageLayer keeps a pending image under a
 * key; resolving that key uploads the image once into a texture that later resolves reuse.
 */
using PelvaLia.Core.Sports;
using PelvaLia.Media.Recording;
using MediaRecording = PelvaLia.Media.Recording.MfRecordingTools;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Program's own picture of the review: it applies the view-state the controller broadcasts and
/// draws it from the captured clips, scaled to the requested size.
/// </summary>
public sealed class PlayReviewMirror : IPlayReviewMirror
{
    private readonly Dictionary<int, MediaRecording.MfFileReader> _readers = new();
    /// <summary>
    /// Per-angle cache of the last decoded picture and its actual clip time.
    /// </summary>
    private readonly Dictionary<int, (double time, ReviewMirrorFrame.Picture frame)> _last = new();
    private readonly IReadOnlyDictionary<int, (string path, double seconds)> _clips;
    private readonly double _duration;
    private readonly Func<double> _now;
    private PlayReviewViewState? _state;
    private double _receivedAt;
    private readonly object _gate = new();
    /// <summary>
    /// Ensures only the first clip that opens sets the natural size and frame duration.
    /// </summary>
    private bool _sized;

    /// <summary>
    /// These defaults, 1920×1080 at 30 fps, remain when no clip opens.
    /// </summary>
    private int _width = 1920;
    private int _height = 1080;
    public double FrameDuration { get; private set; } = 1 / 30.0;

    public PlayReviewMirror(IReadOnlyDictionary<int, (string path, double seconds)> clips, double reviewDuration,
        Func<double> now)
    {
        _clips = clips;
        _duration = reviewDuration;
        _now = now;
        foreach (var (angle, (path, _)) in clips)
        {
            var reader = MediaRecording.MfFileReader.Open(path, withAudio: false);
            // An unreadable clip is skipped, and its angle later yields no picture.
            if (reader == null) continue;
            _readers[angle] = reader;
            if (!_sized)
            {
                _width = reader.Width;
                _height = reader.Height;
                FrameDuration = 1.0 / Math.Max(1, reader.FrameRate);
                _sized = true;
            }
        }
    }

    public (int width, int height) NaturalSize => (_width, _height);

    public PlayReviewViewState? CurrentState { get { lock (_gate) return _state; } }

    public void Apply(PlayReviewViewState state, double receivedAt)
    {
        lock (_gate)
        {
            var previous = _state;
            // Within the same review an older sequence is dropped, so with 5 held a 4 is ignored
            // while another 5 is accepted; a different ReviewId always replaces the state.
            if (previous != null && previous.ReviewId == state.ReviewId && state.Sequence < previous.Sequence)
                return;
            _state = state;
            _receivedAt = receivedAt;
        }
    }

    public void ShowAlone(int angle, double time, Guid reviewId)
    {
        lock (_gate)
        {
            // Replaces the state without any sequence check, using rate 0 so the playhead stays at
            // the given time.
            _state = new PlayReviewViewState
            {
                ReviewId = reviewId,
                FocusedAngle = angle,
                Layout = PlayReviewLayout.Single,
                Time = time,
                Rate = 0,
            };
            _receivedAt = _now();
        }
    }

    public byte[]? Render(int width, int height)
    {
        PlayReviewViewState? state;
        double shared;
        lock (_gate)
        {
            state = _state;
            if (state == null) return null;
            // The playhead is Time + Rate × seconds since receipt, clamped at 0 and at the
            // duration, so Time 2, Rate 0.5 and 4 s elapsed give 4; a duration of 0 or less leaves
            // no upper bound.
            shared = Math.Clamp(state.Time + state.Rate * (_now() - _receivedAt), 0,
                _duration > 0 ? _duration : double.MaxValue);
            // Composing inside the lock keeps the readers and cache from being used while Dispose
            // clears them.
            return ReviewMirrorFrame.Compose(width, height, state, angle => PictureAt(angle, shared));
        }
    }

    private ReviewMirrorFrame.Picture? PictureAt(int angle, double shared)
    {
        if (!_readers.TryGetValue(angle, out var reader) || !_clips.TryGetValue(angle, out var clip)) return null;
        var clipTime = PlayReviewPlayhead.Target(clip.seconds, shared, reader.Duration);
        var tolerance = PlayReviewPlayhead.Tolerance(FrameDuration, 0, 1);
        // A cached frame close enough to the target, by the playhead tolerance, is reused without
        // decoding.
        if (_last.TryGetValue(angle, out var held)
            && !PlayReviewPlayhead.NeedsSeek(held.time, clipTime, tolerance))
            return held.frame;
        reader.Seek(clipTime);
        PelvaLia.Media.Recording.MfRecordingTools.VideoFrame? frame = null;
        // Reads forward from the seek point, at most 600 frames, until a frame lies no more than
        // half a frame before the target; at 30 fps a target of 10.0 stops at the first frame at
        // or after about 9.983.
        for (var guard = 0; guard < 600; guard++)
        {
            var next = reader.NextVideo(double.MaxValue, CancellationToken.None, true);
            // At the clip's end the last frame read is kept.
            if (next == null) break;
            frame = next;
            if (next.Time >= clipTime - FrameDuration / 2) break;
        }
        if (frame == null)
            return held.frame.Bgra != null ? held.frame : null;
        var picture = new ReviewMirrorFrame.Picture(frame.Bgra, reader.Width, reader.Height);
        // Caches the frame's own time, not the target, so the next tolerance check measures
        // against what is actually shown.
        _last[angle] = (frame.Time, picture);
        return picture;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var reader in _readers.Values) reader.Dispose();
            _readers.Clear();
            _last.Clear();
        }
    }
}

/// <summary>One still picture offered to program as a live texture until it is cleared.</summary>
public sealed class ProgramImageLayer : IProgramImageLayer, PelvaLia.Media.Graphics.ILiveTextureSource, IDisposable
{
    /// <summary>
    /// The prefix lets Handles claim only keys this layer issued.
    /// </summary>
    private const string Prefix = "pimg:";
    private readonly object _gate = new();
    private Guid? _id;
    private PelvaLia.Core.Sports.BgraImage? _pending;
    private PelvaLia.Media.Graphics.BgraTexture? _texture;
    /// <summary>
    /// Volatile because ContentKey reads it without taking the lock.
    /// </summary>
    private volatile string? _key;

    public string? ContentKey => _key;

    public void Show(Guid id, PelvaLia.Core.Sports.BgraImage image)
    {
        lock (_gate)
        {
            _id = id;
            _pending = image;
            // A new Show replaces any earlier image and key; the key embeds the id as 32 hex
            // digits.
            _key = Prefix + id.ToString("N");
        }
    }

    public void Clear(Guid id)
    {
        lock (_gate)
        {
            // Clearing an id that is not current does nothing, so a late clear cannot remove a
            // newer image.
            if (_id != id) return;
            _id = null;
            _pending = null;
            _key = null;
        }
    }

    public bool IsShowing(Guid id) { lock (_gate) return _id == id; }

    public bool Handles(string key) => key.StartsWith(Prefix, StringComparison.Ordinal);

    public bool TryResolve(Vortice.Direct3D11.ID3D11Device device, string key,
        out PelvaLia.Media.Compositor.SourceTexture texture)
    {
        texture = default;
        PelvaLia.Core.Sports.BgraImage? pending;
        lock (_gate)
        {
            // Any key other than the current one is not resolved here.
            if (_key != key) return false;
            pending = _pending;
            // Taking the pending image and clearing it means each image is uploaded once, and
            // later resolves reuse the texture.
            _pending = null;
        }
        // The texture is created on the first resolve with the device passed in.
        _texture ??= new PelvaLia.Media.Graphics.BgraTexture(device);
        if (pending != null)
            _texture.Update(pending.Bgra, pending.Width, pending.Height, pending.Width * 4);
        // Fails until the texture holds something to show.
        if (_texture.Current is { } current) texture = current; else return false;
        return true;
    }

    /// <summary>
    /// Nothing is freed here because the layer keeps one texture for as long as it lives.
    /// </summary>
    public void Retain(IReadOnlySet<string> activeKeys) { }

    public void Dispose()
    {
        _texture?.Dispose();
        _texture = null;
    }
}
