using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Audio;

/// <summary>The one program source per project, from any app that already plays sound. Each source is saved by its identity — process path plus Windows AUMID — not just a PID.</summary>
public sealed class AppAudioPickerViewModel
{
    private readonly IAppAudioCapture _capture;
    private readonly Studio _studio;

    /// <summary>`onAudio` receives the captured samples while an app is chosen.</summary>
    public AppAudioPickerViewModel(Studio studio, IAppAudioCapture capture, Action<ReadOnlySpan<float>, ReadOnlySpan<float>> onAudio) { _studio = studio; _capture = capture; OnAudio = onAudio; }

    public Action<ReadOnlySpan<float>, ReadOnlySpan<float>> OnAudio { get; }
    public bool IsSupported => _capture.IsSupported;
    public IReadOnlyList<RunningApp> Apps() => _capture.RunningApps();
    /// <summary>
    /// The label follows the capture's live choice, not the saved setting.
    /// </summary>
    public string Label => _capture.Chosen is { } id ? SoundPadLibrary.StemOf(id.ExecutablePath) : L10n.Get("Choose an app");

    /// <summary>False when capture of <paramref name="app"/> could not be started.</summary>
    public bool Choose(RunningApp app)
    {
        // If the start fails, the saved source stays as it was.
        if (!_capture.Start(app, OnAudio)) return false;
        // The source's full identity rides in `AppAudioCaptureBundleId` — process path plus AUMID.
        _studio.Settings.AppAudioCaptureBundleId = _capture.Chosen?.Serialize() ?? new AppAudioIdentity(app.ExecutablePath, app.AppUserModelId).Serialize();
        _studio.SettingsChanged();
        return true;
    }

    public void ChooseNone()
    {
        _capture.Stop(true);
        // The setting is cleared after capture stops.
        _studio.Settings.AppAudioCaptureBundleId = "";
        _studio.SettingsChanged();
    }

    public string Tooltip => L10n.Get("Mix another app's sound in alongside the desk feed — a video, a playback app, a call.");
}
