using PelvaLia.Core.Audio;
using PelvaLia.Core.ViewModels.Audio;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// Process-wide audio services. Each may be null where it has not been
/// registered.
/// </summary>
public static class AudioHub
{
    public static IAppAudioCapture? AppCapture { get; set; }
    public static Func<float?>? VideoOverlayLevel { get; set; }

    /// <summary>
    /// Latest per-key hold (progress 0..1, name). Null when idle.
    /// </summary>
    public static Func<(double Progress, string Name)?>? StreamHold { get; set; }
    public static IWalkieCommands? Walkie { get; set; }
    public static ISoundPadPlayer? Pads { get; set; }

    /// <summary>
    /// Live app-audio tap; defaults to a no-op.
    /// </summary>
    public static Action<ReadOnlySpan<float>, ReadOnlySpan<float>> AppAudioSink { get; set; } =
        static (_, _) => { };
}
