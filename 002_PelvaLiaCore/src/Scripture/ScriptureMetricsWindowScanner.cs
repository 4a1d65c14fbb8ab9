namespace PelvaLia.Core.Scripture;

public sealed class ScriptureMetricsWindowScanner
{
    private readonly List<string> _words = new();
    private readonly List<List<ScriptureMetricsVerse>> _hits = new(); // index: window start → verses matched by that window
    private int _windowLength;

    public IReadOnlyList<string> Words => _words;
    public IReadOnlyList<List<ScriptureMetricsVerse>> Hits => _hits;

    /// <summary>Append words and extend the window scan.
    /// A window-length change rescans from zero.</summary>
    public void Feed(IReadOnlyList<string> newWords, int windowLength, Func<IReadOnlyList<string>, List<ScriptureMetricsVerse>>? lookup)
    {
        _words.AddRange(newWords);
        if (windowLength != _windowLength)
        {
            _windowLength = windowLength;
            _hits.Clear();
        }
        // Words are still stored when there is no lookup, so a later call that has one scans the
        // backlog.
        if (lookup is null || windowLength <= 0 || _words.Count < windowLength) return;
        // Each entry in _hits is the window starting at that index. With 10 words and length 4,
        // starts 0 through 6 give 7 windows, and later calls only scan the new starts.
        while (_hits.Count <= _words.Count - windowLength)
        {
            int start = _hits.Count;
            _hits.Add(lookup(_words.GetRange(start, windowLength)));
        }
    }
}
