namespace PelvaLia.Core.Streaming;

/// <summary>Where the broadcast as a whole stands.</summary>
public enum BroadcastState
{
    Offline,
    Connecting,
    Broadcasting,
    Error,
}

/// <summary>Who may watch a platform broadcast; unset reads as public.</summary>
public enum BroadcastVisibility
{
    Public,
    Private,
}

/// <summary>What the adaptive-bitrate strategy just did.</summary>
public enum AdaptiveEventKind
{
    Congestion,
    Recovery,
    Reset,
}

/// <summary>A measured upload speed: the best of the runs, and whether it carries the current plan.</summary>
public sealed record SpeedTestResult(int BestKbps, bool Ok);

/// <summary>Everything <see cref="BroadcastFlow"/> needs from the studio during a broadcast.</summary>
public interface IBroadcastHost
{
    /// <summary>A paired vertical scene is live too.</summary>
    bool VerticalSceneLive { get; }
    Guid? CurrentProgramCamera { get; }
    IReadOnlyList<BroadcastFlow.CameraHealth> Cameras { get; }
    void SetBroadcastMuted(bool muted);
    /// <summary>Puts the fallback screen on program; <paramref name="live"/> shows it at once.</summary>
    void ShowFallbackScreen(bool live);
    void CutToCamera(Guid id);
    void StartFadeToBlack(double seconds);
    void ResetFade();
    Task Wait(TimeSpan span);
}

/// <summary>Opens a URL in the user's browser.</summary>
public interface IBrowserLauncher
{
    Task OpenAsync(string url);
}

/// <summary>The app's <c>pelvalia:</c> protocol activations, handed to whoever waits for them.</summary>
public interface IProtocolActivations
{
    Task<Uri> WaitForAsync(string expectedPathPrefix, CancellationToken ct);
}
