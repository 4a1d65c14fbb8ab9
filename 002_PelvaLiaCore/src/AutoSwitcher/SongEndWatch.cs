namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Song-end auto-intro: decide when the background music has genuinely ended and cut to the
/// host, but never on a one-boundary flap (Feature 47).
///
/// Live, music-vs-talking is not decidable at a single instant — a noise-gated song sits at
/// "Speaking" only part of the time. So this observes over a window: a stop leaves near-zero
/// music coverage across the whole window, while a momentary gate-open keeps it high. A confirm
/// delay then requires the silence to persist before the state flips to Ended.
///
/// Pure logic over an opaque, monotonically increasing <c>Now</c> clock — no media, I/O,
/// threads, or timers here. (Mirrors the <see cref="SpeakerSwitchEngine"/> divider.) The host
/// wires the audio-activity head and a wall clock.
/// </summary>
public static class SongEndWatch
{
    /// <summary>A labeled activity episode fed in (from the media's activity head).</summary>
    public readonly record struct Episode(string Label, double Start, double End);

    /// <summary>
    /// ConfirmAfter is both the silence that confirms an end and the default coverage window
    /// length.
    /// </summary>
    public sealed record Settings(
        double ConfirmAfter = 6,
        double PlayingCoverage = 0.5,
        string MusicLabel = "music"
    );

    public enum StateKind
    {
        Playing,
        PossiblyEnding,
        Ended,
        NotPlaying,
    }

    /// <summary>Fraction (0–1) of the window <c>[from, to]</c> covered by episodes with <c>label</c>.</summary>
    public static double Coverage(
        string label,
        double from,
        double to,
        IReadOnlyList<Episode> episodes
    )
    {
        // The negation also catches NaN, so an empty, reversed or NaN window reports 0.
        if (!(to > from))
            return 0;

        double covered = 0;
        foreach (var e in episodes.Where(e => e.Label == label))
        {
            double s = Math.Max(from, e.Start);
            double t = Math.Min(to, e.End);
            if (t > s)
                covered += t - s;
        }
        // Overlapping episodes can sum past the window length. Two music episodes over [0, 6] give
        // 12 / 6, which is clamped to 1.
        return Math.Min(1.0, covered / (to - from));
    }

    public readonly record struct State(StateKind Kind, double Value);

    /// <summary>
    /// State at <c>now</c>. <c>PossiblyEnding.Value</c> = seconds since the music stopped;
    /// <c>Ended.Value</c> = when it ended; <c>NotPlaying</c> when music never played;
    /// <c>Playing.Value</c> = the latest music episode's start.
    /// <c>windowLength</c> overrides the settings' <c>ConfirmAfter</c> as the coverage window
    /// length (the live driver passes the host-computed best window); <c>null</c> uses
    /// <c>Settings.ConfirmAfter</c>.
    /// </summary>
    public static State StateAt(
        double now,
        IReadOnlyList<Episode> episodes,
        Settings? settings = null,
        double? windowLength = null
    )
    {
        settings ??= new Settings();
        double Window = windowLength ?? settings.ConfirmAfter;

        // A pre-roll (background music that starts well ahead of the song) is a
        // *pending* end: the music has not started yet. Counting it would flip to
        // Ended immediately, abort the hold, and jump the scheme before the anchor
        // has spoken. So only episodes that have already started count.
        var music = episodes
            .Where(e => e.Label == settings.MusicLabel && e.Start <= now)
            .ToList();
        if (music.Count == 0)
            return new State(StateKind.NotPlaying, 0);

        // Latest means the one that ends last, not the one that started last; ties keep the first.
        var latest = music[0];
        foreach (var e in music)
        {
            if (e.End > latest.End)
                latest = e;
        }

        // Inclusive, so at exactly latest.End the music still counts as playing.
        if (now <= latest.End)
            return new State(StateKind.Playing, latest.Start);

        double elapsed = now - latest.End;
        // With ConfirmAfter 6 and music ending at 100, now = 106 is Ended whatever the coverage
        // says.
        if (elapsed >= settings.ConfirmAfter)
            return new State(StateKind.Ended, latest.End);

        // Short silence: a genuine stop keeps ~0 music over the whole window; a gate-open
        // sprinkles music too, so coverage stays high and we keep playing.
        if (
            !(Coverage(settings.MusicLabel, Math.Max(0, now - Window), now, episodes)
            >= settings.PlayingCoverage)
        )
            return new State(StateKind.PossiblyEnding, elapsed);
        // Enough recent coverage still counts as playing. With Window 6, now 103 and music ending
        // at 100, [97, 103] is half covered, and 0.5 meets the default PlayingCoverage.
        return new State(StateKind.Playing, latest.Start);
    }

    /// <summary>
    /// Only Ended acts, and PossiblyEnding never triggers the cut on its own.
    /// </summary>
    public static bool ShouldAct(State s) => s.Kind == StateKind.Ended;
}
