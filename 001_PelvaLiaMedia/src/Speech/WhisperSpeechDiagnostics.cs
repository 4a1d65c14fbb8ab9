using PelvaLia.Core.Scripture;

namespace PelvaLia.Media.Speech;

/// <summary>
/// Adapts <see cref="WhisperSpeechEngine"/> to the Core-owned diagnostics surface used by the companion console,
/// so Core can expose a lifetime-managed API without referencing this assembly.
/// </summary>
public sealed class WhisperSpeechDiagnostics : ISpeechDiagnostics
{
    private readonly WhisperSpeechEngine _engine;

    public WhisperSpeechDiagnostics(WhisperSpeechEngine engine)
    {
        _engine = engine;
        // Only state changes are forwarded; the console polls the counters and audibility values.
        engine.StateChanged += (_, _) => StateChanged?.Invoke();
    }

    public event Action? StateChanged;

    /// <summary>
    /// Downloading, Loading and any other state all show as Preparing.
    /// </summary>
    public SpeechDiagnosticState State => _engine.State switch
    {
        SpeechEngineState.Listening => SpeechDiagnosticState.Listening,
        SpeechEngineState.Failed => SpeechDiagnosticState.Failed,
        SpeechEngineState.Idle => SpeechDiagnosticState.Idle,
        _ => SpeechDiagnosticState.Preparing,
    };

    /// <summary>
    /// Null unless failed, so an exception kept from an earlier run is not shown after a successful
    /// restart.
    /// </summary>
    public string? Error => _engine.State == SpeechEngineState.Failed ? _engine.Failure?.Message : null;

    public bool MainMixMuted => _engine.MainMixMuted;

    public long AudioBuffers => _engine.BufferCount;

    public long TextUpdates => _engine.TextUpdateCount;

    public double? SecondsSinceAudible => _engine.SecondsSinceAudible;

    /// <summary>
    /// Restarts the engine and completes once it is listening again or has failed.
    /// </summary>
    public async Task RestartAsync(CancellationToken ct)
    {
        var done = new TaskCompletionSource();

        void Observe()
        {
            // Failure ends the wait too, so a restart that never gets running is still reported.
            if (_engine.State is SpeechEngineState.Listening or SpeechEngineState.Failed)
                done.TrySetResult();
        }

        // Subscribed before restarting, so a state change during the restart is not missed.
        StateChanged += Observe;
        try
        {
            await _engine.RestartAsync(ct).ConfigureAwait(false);
            // Checked directly as well, so finishing does not depend on an event firing after the
            // restart returns.
            Observe();
            // Cancellation also ends the wait if the engine never reaches either state.
            await done.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Always removed, so repeated restarts do not pile up handlers.
            StateChanged -= Observe;
        }
    }
}
