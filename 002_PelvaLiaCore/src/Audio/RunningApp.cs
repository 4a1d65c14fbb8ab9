namespace PelvaLia.Core.Audio;

/// <summary>One running windowed process (one entry per PID, not per window).</summary>
public sealed record RunningApp(
    int ProcessId,
    string ProcessName,
    string? ExecutablePath,
    string? WindowTitle,
    string? AppUserModelId);
