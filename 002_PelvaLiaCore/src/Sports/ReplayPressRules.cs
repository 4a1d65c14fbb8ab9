namespace PelvaLia.Core.Sports;

/// Pure Instant Replay Start-button decision rules. The command and UI state remain elsewhere.
public static class ReplayPressRules
{
    /// Decide what a Start press means while another replay is preparing or playing.
    public static ReplayPress Decide(bool isPreparing, bool isPlaying, ReplayRequest current, ReplayRequest next)
    {
        // Preparing is checked before playing, so a press during preparation always queues, even
        // when isPlaying is also true.
        if (isPreparing)
        {
            return ReplayPress.Queue;
        }
        if (!isPlaying)
        {
            return ReplayPress.Start;
        }
        // Reached only while playing and not preparing.
        return current == next ? ReplayPress.RestartPlaying : ReplayPress.ReplacePlaying;
    }

    /// Choose the replay requested while a prepared replay is deciding whether to start.
    /// Only a different queued replay takes over the Ready track.
    public static ReplayRequest? AfterPreparing(ReplayRequest prepared, ReplayRequest? queued)
    {
        return queued is not null && queued != prepared ? queued : null;
    }
}
