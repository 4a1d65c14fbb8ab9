namespace PelvaLia.Core.Suite;

/// <summary>
/// The operator's view of cues: what fired, what was substituted, what was
/// refused.
///
/// Deliberately host-agnostic. It holds cue outcomes, the latest lyric
/// formatting and style, and an active audio source, so whatever surface
/// presents this reads the same values.
/// </summary>
public sealed class CueLog
{
    public sealed record Entry(DateTimeOffset At, string Tag, CueStatus Status, string Detail);

    private readonly object _gate = new();
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// Per slide id, the source command indices that an accepted lookahead pre-roll already ran.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _doneEarly = [];
    private readonly Func<DateTimeOffset> _now;
    private int _limit;

    public CueLog(int limit = 200, Func<DateTimeOffset>? now = null)
    {
        _limit = limit;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public event Action? Changed;

    /// <summary>Newest first. A snapshot, so a surface can iterate without holding the lock.</summary>
    public IReadOnlyList<Entry> Entries
    {
        get { lock (_gate) return [.._entries]; }
    }

    public void Record(CueCommand command, CueOutcome outcome) =>
        Add(new Entry(_now(), command.Tag, outcome.Status, outcome.Detail));

    public void RecordNote(string note, CueStatus status = CueStatus.Refused) =>
        Add(new Entry(_now(), "", status, note));

    private void Add(Entry entry)
    {
        lock (_gate)
        {
            // Newest goes first, so trimming the tail drops the oldest; a limit of zero keeps
            // nothing.
            _entries.Insert(0, entry);
            if (_entries.Count > _limit)
                _entries.RemoveRange(_limit, _entries.Count - _limit);
        }
        // Raised outside the lock, so a handler can read Entries or the latest properties without
        // blocking.
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            // Early marks go too, so after a clear any pre-rolled command runs again on its
            // visible block.
            _doneEarly.Clear();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Record that a pre-rolled command already ran ahead of time (via lookahead)
    /// and should not be re-run when the visible block arrives.
    /// </summary>
    public void MarkDoneEarly(string slideId, int index)
    {
        lock (_gate)
        {
            if (!_doneEarly.TryGetValue(slideId, out var set))
                _doneEarly[slideId] = set = [];
            set.Add(index);
        }
    }

    public bool WasDoneEarly(string slideId, int index)
    {
        // Marks are keyed by slide id, so a message without one never counts as done early.
        if (slideId is null) return false;
        lock (_gate)
            return _doneEarly.TryGetValue(slideId, out var set) && set.Contains(index);
    }

    public void ForgetEarly(string slideId)
    {
        // Nothing was marked without a slide id, so there is nothing to forget.
        if (slideId is null) return;
        lock (_gate)
            _doneEarly.Remove(slideId);
    }

    public bool IsPaused { get; set; }

    /// <summary>
    /// Latest lyric formatting requested by the notes language
    /// (bracketed role/alignment/color/emphasis tokens).
    /// Null means the notes named nothing: keep the operator's own formatting
    /// for that block.
    /// </summary>
    public CueFormattedText? LyricFormatting { get; set; }

    /// <summary>
    /// Latest effective lyric text style from the bracketed text-style
    /// primitives. Empty means no style primitive in the current formatting
    /// state: keep the renderer's existing lyric style.
    /// </summary>
    public string LyricStyle { get; set; } = "";

    /// <summary>
    /// Latest active audio source requested by the notes language. Empty means
    /// do not retarget audio output for this block.
    /// </summary>
    public string Audio { get; set; } = "";

    /// <summary>The most recent CAM cue, for a status bar. Null if none yet.</summary>
    public Entry? LatestCamera
    {
        // Matched by tag prefix; notes have an empty tag, so they never count as a camera cue.
        get { lock (_gate) return _entries.FirstOrDefault(e => e.Tag.StartsWith("{TAKE") || e.Tag.StartsWith("{CAM")); }
    }

    public Entry? LatestAudio
    {
        get { lock (_gate) return _entries.FirstOrDefault(e => e.Tag.StartsWith("{AUDIO") || e.Tag.StartsWith("{VOICE")); }
    }
}
