namespace PelvaLia.Core.Scripture;

/// <summary>Where the speech recognizer is, as the diagnostics see it.</summary>
public enum SpeechDiagnosticState
{
    Idle,
    /// <summary>Downloading or loading its model.</summary>
    Preparing,
    Listening,
    Failed,
}

/// <summary>The speech recognizer's health, supplied by the host that runs it, for the
/// scripture console's recognizer and audio tests.</summary>
public interface ISpeechDiagnostics
{
    event Action? StateChanged;
    SpeechDiagnosticState State { get; }
    /// <summary>The failure message while <see cref="State"/> is Failed.</summary>
    string? Error { get; }
    /// <summary>True when the Main Mix feeding recognition is muted.</summary>
    bool MainMixMuted { get; }
    /// <summary>Audio buffers handed to recognition so far.</summary>
    long AudioBuffers { get; }
    /// <summary>Text updates recognition produced so far.</summary>
    long TextUpdates { get; }
    /// <summary>Seconds since the last buffer loud enough to hold speech; null when none yet.</summary>
    double? SecondsSinceAudible { get; }
    /// <summary>Restarts the recognizer; completes once it listens again or has failed.</summary>
    Task RestartAsync(CancellationToken ct);
}

/// <summary>The two checks behind the console's test buttons. Each returns one sentence that
/// starts with "Passed" or "Failed".</summary>
public static class SpeechDiagnosticsRunner
{
    /// <summary>How long a restart may take before the test gives up.</summary>
    public const double RestartTimeoutSeconds = 120;

    /// <summary>Restarts the recognizer and reports whether it came back listening.</summary>
    public static async Task<string> TestRecognizerAsync(ISpeechDiagnostics diagnostics)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(RestartTimeoutSeconds));
        try
        {
            await diagnostics.RestartAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return "Failed: the speech recognizer did not start within " + (int)RestartTimeoutSeconds + " seconds.";
        }
        catch (Exception e)
        {
            return "Failed: the speech recognizer could not restart (" + e.Message + ").";
        }
        return diagnostics.State switch
        {
            SpeechDiagnosticState.Listening => "Passed: the speech recognizer restarted and is listening.",
            SpeechDiagnosticState.Failed => "Failed: the speech recognizer could not start"
                + (diagnostics.Error is { Length: > 0 } error ? " (" + error + ")." : "."),
            _ => "Failed: the speech recognizer is not listening yet.",
        };
    }

    /// <summary>Watches the recognizer's counters for <paramref name="stallSeconds"/> (kept between
    /// 1 and 30 s) and reports whether audio, and speech in it, reached recognition.</summary>
    public static async Task<string> TestAudioAsync(ISpeechDiagnostics diagnostics, double stallSeconds,
        Func<double, CancellationToken, Task> delay, CancellationToken ct = default)
    {
        if (diagnostics.State != SpeechDiagnosticState.Listening)
            return "Failed: the speech recognizer is not listening, so no audio can reach it.";
        if (diagnostics.MainMixMuted)
            return "Failed: the Main Mix is muted, so recognition hears nothing. Unmute it and test again.";
        var wait = Math.Clamp(double.IsFinite(stallSeconds) ? stallSeconds : 15, 1, 30);
        var buffers = diagnostics.AudioBuffers;
        var updates = diagnostics.TextUpdates;
        await delay(wait, ct).ConfigureAwait(false);
        if (diagnostics.AudioBuffers <= buffers)
            return $"Failed: no audio reached recognition in {wait:0} seconds. Check the Main Mix input.";
        if (diagnostics.SecondsSinceAudible is not { } quiet || quiet > wait)
            return $"Failed: audio is arriving but has been silent for the last {wait:0} seconds. Check the microphone level.";
        if (diagnostics.TextUpdates <= updates)
            return $"Failed: audio is arriving but recognition produced no words in {wait:0} seconds.";
        return "Passed: audio is reaching recognition and words are being recognized.";
    }
}
