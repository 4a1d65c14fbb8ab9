using System;
using System.Globalization;

namespace PelvaLia.Core.Captions;

/// The transcript file: timestamped lines of committed speech.
public sealed class TranscriptRecorder
{
    private string _lastWritten = "";
    private string _lastSeen = "";

    public static string Header(string recordingFileName, DateTimeOffset started) =>
        $"# PelvaLia Live Captions Transcript\n# Recording: {recordingFileName}\n# Started: {started.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture)}\n\n\n";

    /// [HH:mm:ss], zero-padded — the transcript file's format contract.
    public static string Stamp(double elapsedSeconds)
    {
        // Fractions truncate, negatives clamp to zero, and hours do not wrap: 90061 gives
        // [25:01:01].
        int elapsed = Math.Max(0, (int)elapsedSeconds);
        return string.Create(CultureInfo.InvariantCulture, $"[{elapsed / 3600:00}:{(elapsed % 3600) / 60:00}:{elapsed % 60:00}]");
    }

    /// One transcript row, newline-terminated; the marker, when present, sits between stamp and text.
    public static string Row(double elapsedSeconds, string text, string? marker = null) =>
        marker is not null ? $"{Stamp(elapsedSeconds)} {marker} {text}\n" : $"{Stamp(elapsedSeconds)} {text}\n";

    /// The part of full past its longest common prefix with prior.
    public static string SuffixAfterCommonPrefix(string full, string prior)
    {
        int i = 0;
        while (i < full.Length && i < prior.Length && full[i] == prior[i]) i++;
        return full[i..];
    }

    /// When the text no longer extends the last seen text, returns the unwritten rest of the finished turn, if any.
    public string? OnProgress(string fullText)
    {
        string? finished = null;
        // Text that no longer starts with the last seen text is taken as a new turn. The previous
        // turn's unwritten tail is then returned.
        if (_lastSeen.Length > 0 && !fullText.StartsWith(_lastSeen, StringComparison.Ordinal))
        {
            // The finished turn is the previous text, not fullText, so the diff uses _lastSeen.
            string newSuffix = SuffixAfterCommonPrefix(_lastSeen, _lastWritten).Trim(' ', '\t');
            if (newSuffix.Length > 0) finished = newSuffix;
            // Nothing of the new turn is written yet.
            _lastWritten = "";
        }
        // On the first call _lastSeen is empty, so nothing is returned.
        _lastSeen = fullText;
        return finished;
    }

    /// On a pause, returns the text not yet written and marks it written.
    public string? OnPause(string fullText)
    {
        if (fullText.Length == 0) return null;
        string unwritten = SuffixAfterCommonPrefix(fullText, _lastWritten).Trim(' ', '\t');
        if (unwritten.Length == 0) return null;
        // The whole text is stored, not the returned part, so the next diff skips everything
        // already written.
        _lastWritten = fullText;
        return unwritten;
    }

    /// A committed line is marked written (do not write again).
    public void OnLineCommitted(string fullText) => _lastWritten = fullText;

    /// Session start: no history either way.
    public void Reset()
    {
        _lastWritten = "";
        _lastSeen = "";
    }
}
