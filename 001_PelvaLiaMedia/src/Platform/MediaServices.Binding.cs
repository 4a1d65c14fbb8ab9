using NAudio.Wave;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming.RtspOutput;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Ndi;
using PelvaLia.Media.Recording;
using System;
using StudioModel = PelvaLia.Core.State.Studio;

namespace PelvaLia.Media.Platform;

/// <summary>
/// The MediaServices partial wiring the creator tools (cinematic slate, teleprompter) and the NDI programme and
/// clean-feed outputs, with the ISO feed tap and the RTSP settings.
/// </summary>
public sealed partial class MediaServices
{
    /// <summary>
    /// Also pushed into the source provider's own-output names, so this sender never lists as a
    /// camera.
    /// </summary>
    public const string NdiProgramName = "PelvaLia Program";

    NdiProgramSink _ndiProgram;
    NdiProgramSink _ndiClean;
    ProgramRecordingSink _cleanRecordSink;
    /// <summary>
    /// Track whether each clean sink is attached to the compositor right now. Removal happens only
    /// when the flag says it was added.
    /// </summary>
    bool _cleanRecordAdded;
    bool _cleanNdiAdded;

    public NdiProgramSink NdiProgram => _ndiProgram;

    void WireCreators(StudioModel studio)
    {
        // The templates in the Core cannot reach the playout or the hub, so the things they need are handed
        // across here.
        var slate = studio.CinematicSlateHost;
        // True only when the AutoSwitcher was running and the pause succeeded, which tells the
        // slate whether it is the one to resume it.
        slate.PauseAutoSwitcher = () =>
            studio.ProgramAutoSwitcher is { IsPaused: false } && studio.AutoSwitcherPause();
        slate.ResumeAutoSwitcherIfPaused = () =>
        {
            if (studio.ProgramAutoSwitcher?.IsPaused == true) studio.AutoSwitcherResume();
        };
        slate.StopRecording = studio.StopRecording;
        // Live means broadcasting, a broadcast still starting, or the NDI programme being sent.
        slate.IsLive = () => (_coordinator?.IsBroadcasting ?? false) || studio.IsNdiOutputEnabled
            || (_coordinator?.IsStarting ?? false);
        // Empty when no source is on programme.
        slate.CameraReference = () => studio.ProgramSourceId is Guid id ? studio.Settings.CameraDisplayName(id) : "";
        slate.PlayBeep = PlayBeep;
        // The speech-paced prompter advances on recognized words; a prompter change re-checks whether the
        // recognizer is needed.
        if (Speech is { } speech)
        {
            // Both partial and final text feed the prompter. FeedTeleprompter drops them unless
            // speech advance is on.
            speech.Final += text => FeedTeleprompter(studio, text);
            speech.Progress += text => FeedTeleprompter(studio, text);
            studio.Teleprompter.Changed += EnsureSpeech;
        }
    }

    /// <summary>Words into the prompter — but only when it is running and its scroll is set to follow speech.</summary>
    static void FeedTeleprompter(StudioModel studio, string text)
    {
        var prompter = studio.Teleprompter;
        if (prompter.IsRunning && prompter.SpeechAdvanceEnabled)
            prompter.Ingest(text);
    }
    void PlayBeep(double volume, double seconds)
    {
        // A short sine beep on the default output endpoint, outside the mixer.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // 1 kHz mono sine at the engine rate. Volume is clamped to 0..1, and the length is
                // at least 10 ms.
                var tone = new NAudio.Wave.SampleProviders.SignalGenerator(Rate, 1)
                { Frequency = 1000, Gain = Math.Clamp(volume, 0, 1), Type = NAudio.Wave.SampleProviders.SignalGeneratorType.Sin };
                var audio = tone.Take(TimeSpan.FromSeconds(Math.Max(0.01, seconds)));
                using var output = new NAudio.Wave.WasapiOut();
                output.Init(audio);
                output.Play();
                // Waits 0.2 s past the tone before the output is disposed, so the tail still
                // plays.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(Math.Max(0.01, seconds) + 0.2));
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
            { _log.Warn("Slate", "The slate beep could not play: " + ex.Message); }
        });
    }
    void BuildOutputs(StudioModel studio)
    {
        var compositor = Compositor;
        if (compositor is not null)
        {
            // Each is independent: one runtime failing must not take the other output with it.
            _ndiProgram = Try("NDI program output", () => Own(new NdiProgramSink(compositor,
                () => studio.Settings.NdiOutputResolution == NDIOutputResolution.Hd720 ? 720 : 1080,
                () => EngineSettings.ProgramFps(studio.Settings))));
            // The clean sender is always 1080 lines.
            _ndiClean = Try("NDI clean feed", () => Own(new NdiProgramSink(compositor, () => 1080, () => EngineSettings.ProgramFps(studio.Settings))));
            // The clean programme's independent recording. Dormant until a destination arms it.
            if (Recording is { } recording)
                _cleanRecordSink = new ProgramRecordingSink(compositor, recording, ProgramRecordingSink.Kind.Clean);
        }

        // The ISO feed tap rides the recording service.
        var rec = Recording;
        if (rec is not null)
            Try("ISO feeds", () => Own(new IsoFeedTap(rec, id => studio.Source(id),
                id => FrameOf(id), () => 1.0 / EngineSettings.ProgramFps(studio.Settings))));

        // The two NDI sender names are now known; the provider must not list them as cameras.
        SyncOwnOutputNames(studio);
    }

    /// <summary>Pushes the program sender's name and the clean sender's name into the provider, so neither
    /// announcement surfaces as a camera.</summary>
    void SyncOwnOutputNames(StudioModel studio)
    {
        var provider = Sources;
        if (provider is null) return;
        provider.OwnOutputNames = new[] { NdiProgramName, studio.SportsCleanFeedSettings.NdiName };
    }

    bool CleanFeedUnlocked(StudioModel studio)
        => studio.ModuleUnlocked("sportsScoreboard");

    /// <summary>Switches the NDI programme output and reports the result: true when a sender is running
    /// afterwards, false when it was stopped. Null when there is nothing to switch (no sink, no compositor or no
    /// studio) or when the NDI runtime could not start.</summary>
    public bool? SetNdiOutput(string action)
    {
        if (_ndiProgram is not { } sink) return null;
        if (Compositor is not { } composer) return null;
        if (_studio is null) return null;

        // "start" and "stop" in any case set the state. Any other value, including null, toggles.
        bool want = action?.ToLowerInvariant() switch
        {
            "start" => true,
            "stop" => false,
            _ => !sink.IsRunning
        };
        // Already in the wanted state: nothing changes, and the current state is reported.
        if (want == sink.IsRunning) return want;

        if (want)
        {
            if (!sink.Start(NdiProgramName))
            {
                _log.Warn("NDI", "The NDI runtime is not available; NDI output stays off.");
                // The sink was never attached, so nothing has to be undone.
                return null;
            }
            // Attached only after the sender has started.
            composer.AddSink(sink, ProgramTarget.Landscape);
            // Warm its index now, so the next picker lists it.
            Sources?.StopNdiDiscovery();
            Sources?.StartNdiDiscovery();
        }
        else
        {
            // Detached before it stops, so the compositor no longer hands it frames.
            composer.RemoveSink(sink);
            sink.Stop();
        }
        _studio.IsNdiOutputEnabled = want;
        return want;
    }

    /// <summary>Brings the clean-feed NDI sender and clean recording into line with their toggles and the unlock.</summary>
    void UpdateCleanFeed(StudioModel studio, ProgramCompositor compositor)
    {
        var settings = studio.SportsCleanFeedSettings;
        var unlocked = CleanFeedUnlocked(studio);
        // The clean sender's name can change with its settings, so the own-output names are
        // refreshed on every update.
        SyncOwnOutputNames(studio);

        var wantsNdi = unlocked && settings.NdiEnabled;
        if (_ndiClean is { } ndi)
        {
            if (wantsNdi && !ndi.IsRunning)
            {
                // A failed start leaves the flag false, and the next update tries again.
                if (ndi.Start(settings.NdiName))
                {
                    compositor.AddSink(ndi, ProgramTarget.Clean);
                    _cleanNdiAdded = true;
                }
            }
            else if (!wantsNdi && _cleanNdiAdded)
            {
                compositor.RemoveSink(ndi);
                ndi.Stop();
                _cleanNdiAdded = false;
            }
        }

        // A running recording is never re-subscribed: attaching a recording sink supersedes a live watcher and
        // would end the file, so the toggle only takes effect while not recording.
        var wantsRecord = unlocked && settings.RecordEnabled;
        if (_cleanRecordSink is { } cleanRecord && wantsRecord != _cleanRecordAdded
            && Recording?.IsRecording != true)
        {
            if (wantsRecord) compositor.AddSink(cleanRecord, ProgramTarget.Clean);
            else compositor.RemoveSink(cleanRecord);
            _cleanRecordAdded = wantsRecord;
        }
    }

    /// <summary>Applies the current RTSP settings to the RTSP programme output.</summary>
    public void ApplyRtspOutput(StudioModel studio)
    {
        // A missing password means no authentication.
        RtspOutput?.Apply(RtspOutputSettings.From(
            studio.Settings, studio.Secrets.Get("PelvaLia.RTSPOutput/password") ?? "",
            EngineSettings.ProgramFps(studio.Settings)));
    }
}
