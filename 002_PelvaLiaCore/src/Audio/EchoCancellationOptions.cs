namespace PelvaLia.Core.Audio;

/// <summary>
/// Tunes echo cancellation – see <see cref="CaptureOptions.EchoCancellation"/>.
/// </summary>
public sealed record EchoCancellationOptions(
    bool Enabled,
    string? ReferenceRenderDeviceId = null,
    float Strength = 0.75f);
