using System;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Raw facts the health warning is derived from. The derivation is kept in
/// <see cref="AudioClassifier.HealthWarning"/> so the branch ordering — which
/// ones take precedence, and which are suppressed while reconnecting or
/// deliberately silent — lives in one place.
/// </summary>
public sealed record AudioHealthInputs
{
    /// <summary>Audio feedback has been detected.</summary>
    public bool FeedbackDetected { get; init; }

    /// <summary>An audio-system restart is in flight; a transient error during it must stay silent.</summary>
    public bool ReconnectingAfterHalRestart { get; init; }

    /// <summary>The stream is running.</summary>
    public bool EngineRunning { get; init; } = true;

    /// <summary>How long the stream has been stopped — only reported past a window.</summary>
    public TimeSpan EngineStoppedFor { get; init; }

    /// <summary>A device is inside its connect/disconnect settle window — a transient stop that must stay silent.</summary>
    public bool AnyDeviceInGrace { get; init; }

    /// <summary>Deliberate silence. The message then says so rather than blaming a fault.</summary>
    public bool DeliberateSilence { get; init; }

    /// <summary>Which device is being waited for, for "waiting for &lt;name&gt;".</summary>
    public string? SilencedDeviceName { get; init; }

    /// <summary>The reason a start attempt failed — surfaced verbatim.</summary>
    public string? EngineStartError { get; init; }

    /// <summary>A recording is running (the only time the silent-chain check means anything).</summary>
    public bool Recording { get; init; }

    /// <summary>
    /// Linear levels of the processed chain. HealthWarning treats both sides under 0.001 as silent,
    /// but only while recording.
    /// </summary>
    public float ProcessedLeft { get; init; }
    public float ProcessedRight { get; init; }
    /// <summary>
    /// Linear levels of the raw input. They are read only after the processed chain is already
    /// silent. If both are at or under 0.005, or NaN, nothing is arriving, and the warning blames
    /// the input device instead of the chain.
    /// </summary>
    public float InputLeft { get; init; }
    public float InputRight { get; init; }

    /// <summary>How long the processed chain has been silent (only checked while recording).</summary>
    public TimeSpan ProcessedSilentFor { get; init; }
}
