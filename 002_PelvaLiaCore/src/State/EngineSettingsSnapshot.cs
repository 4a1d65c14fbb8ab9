using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.State;

/// <summary>
/// Immutable copy of every engine-tunable value, taken once from a settings snapshot. Each
/// subsystem method reads tunables from a live <see cref="EngineSettingsSnapshot"/> capture, so a
/// Settings save (which publishes a new snapshot) lands on the next read — without any subsystem
/// holding a reference to the (mutable) settings document.
/// </summary>
public sealed record EngineSettingsSnapshot(
    // ---- cameras ----
    NdiTimings Ndi, ReliabilitySettings Reliability, ClockTuning Clock, double ProgramFps,
    // ---- PTZ ----
    PtzTimingSettings Ptz,
    // ---- switching ----
    AutoSwitcherTimings AutoSwitcher, AIDirectorSettings AIDirector, ConcertDetectorTimings Concert,
    // ---- audio ----
    AudioTimings Audio, DspTimings Dsp,
    // ---- recording ----
    RecordingTimings Recording,
    // ---- browser / streaming ----
    BroadcastTimings Broadcast, StreamingTimings Streaming,
    // ---- suite web server ----
    SuiteOptions Suite)
{
    /// <summary>
    /// Every group is derived from the same AppSettings instance in one call, so a published
    /// snapshot reflects one settings state rather than a mix of two saves. Only Suite also depends
    /// on IPreferences.
    /// </summary>
    public static EngineSettingsSnapshot From(AppSettings s, IPreferences prefs) => new(
        Ndi: EngineSettings.Ndi(s), Reliability: EngineSettings.Reliability(s),
        Clock: EngineSettings.Clock(s), ProgramFps: EngineSettings.ProgramFps(s),
        Ptz: EngineSettings.Ptz(s),
        AutoSwitcher: EngineSettings.AutoSwitcher(s), AIDirector: EngineSettings.AIDirector(s),
        Concert: EngineSettings.Concert(s),
        Audio: EngineSettings.Audio(s), Dsp: EngineSettings.Dsp(s),
        Recording: EngineSettings.Recording(s),
        Broadcast: EngineSettings.Broadcast(s), Streaming: EngineSettings.Streaming(s),
        Suite: EngineSettings.Suite(s, prefs));
}

/// <summary>
/// The PTZ subsystem's tunables, read LIVE from the published <see cref="EngineSettingsSnapshot"/>
/// (each read re-resolves the current snapshot, so a Settings save lands on the next read).
/// </summary>
public sealed class LivePtzSettings(Func<EngineSettingsSnapshot> snapshot) : IPtzSettings
{
    /// <summary>
    /// The delegate runs on every read, so a caller that keeps the returned PtzTimingSettings stays
    /// on old values, and two separate reads may come from different snapshots.
    /// </summary>
    public PtzTimingSettings Timing => snapshot().Ptz;
}
