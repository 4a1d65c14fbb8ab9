/*
 * Turns a snapshot of app state (GetReadyInputs) into Get Ready checklist rows, plus the short
 * status word and help text shown for each row. Visible picks the step ids to show, in
 * DisplayOrder. Evaluate then builds each row from the private Status, Subtitle and Alert
 * switches, and lets the caller's skipped set override only the steps that CanManuallySkip allows.
 * The AutoSwitcher row takes its status, subtitle and alert from one shared helper, so the three
 * always agree. The class keeps no mutable state: every result is computed again from the
 * arguments on each call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelvaLia.Core.Help;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.GetReady;

/// <summary>
/// Evaluates the Get Ready checklist steps and their pills/descriptions. Pure logic — no UI framework dependency.
/// </summary>
public static class GetReadyChecklist
{
    /// <summary>Canonical display order.</summary>
    public static readonly IReadOnlyList<GetReadyStepId> DisplayOrder = System.Enum.GetValues<GetReadyStepId>();

    /// <summary>
    /// Gives each step a fixed string key, which FromRaw turns back into an id. The discard arm
    /// covers LaunchControls and any unlisted id, so, for example, Raw(Cameras) is "cameras" and
    /// anything else not named here becomes "launchControls".
    /// </summary>
    public static string Raw(GetReadyStepId id) => id switch
    {
        GetReadyStepId.AutoSwitcher => "autoSwitcher",
        GetReadyStepId.AudioSource => "audioSource",
        GetReadyStepId.Cameras => "cameras",
        GetReadyStepId.DefaultScreen => "defaultScreen",
        GetReadyStepId.RecordingLocation => "recordingLocation",
        GetReadyStepId.OverlayMedia => "overlayMedia",
        GetReadyStepId.StreamingSetup => "streamingSetup",
        GetReadyStepId.ScriptureAutoDisplay => "scriptureAutoDisplay",
        _ => "launchControls"
    };

    /// <summary>
    /// Walks DisplayOrder and returns the first id whose Raw key equals the input, using
    /// case-sensitive string equality. The cast to a nullable id makes a failed lookup return null
    /// rather than the enum's default value, and a null input matches nothing because Raw never
    /// returns null.
    /// </summary>
    public static GetReadyStepId? FromRaw(string raw)
        => DisplayOrder.Cast<GetReadyStepId?>().FirstOrDefault(i => Raw(i!.Value) == raw);

    /// <summary>
    /// Passes an English key through L10n.Get. The RecordingLocation step is titled "Media
    /// Location", and the discard arm gives LaunchControls "Record / Broadcast".
    /// </summary>
    public static string Title(GetReadyStepId id) => L10n.Get(id switch
    {
        GetReadyStepId.AudioSource => "Audio Source",
        GetReadyStepId.Cameras => "Cameras",
        GetReadyStepId.DefaultScreen => "Default Screen & Fallbacks",
        GetReadyStepId.OverlayMedia => "Overlay Media",
        GetReadyStepId.RecordingLocation => "Media Location",
        GetReadyStepId.StreamingSetup => "Streaming Setup",
        GetReadyStepId.AutoSwitcher => "AutoSwitcher",
        GetReadyStepId.ScriptureAutoDisplay => "Scripture Auto-Display",
        _ => "Record / Broadcast"
    });

    /// <summary>
    /// Icon names are returned as they stand and are not passed through L10n.
    /// </summary>
    public static string Icon(GetReadyStepId id) => id switch
    {
        GetReadyStepId.AudioSource => "waveform",
        GetReadyStepId.Cameras => "video.fill",
        GetReadyStepId.DefaultScreen => "photo.fill",
        GetReadyStepId.OverlayMedia => "photo.badge.exclamationmark",
        GetReadyStepId.RecordingLocation => "folder.badge.gearshape",
        GetReadyStepId.StreamingSetup => "antenna.radiowaves.left.and.right",
        GetReadyStepId.AutoSwitcher => "chair.lounge.fill",
        GetReadyStepId.ScriptureAutoDisplay => "book.fill",
        _ => "play.circle.fill"
    };

    /// <summary>
    /// Only these three steps are required. NeedsAttention looks only at required steps, and for an
    /// incomplete row Pill uses this flag to choose between "Action" and "Optional".
    /// </summary>
    public static bool IsRequired(GetReadyStepId id) => id switch
    {
        GetReadyStepId.AudioSource or GetReadyStepId.Cameras or GetReadyStepId.OverlayMedia => true,
        _ => false
    };

    /// <summary>
    /// Only these two steps respect the skipped set in Evaluate. Any other id in that set is
    /// ignored.
    /// </summary>
    public static bool CanManuallySkip(GetReadyStepId id) => id switch
    {
        GetReadyStepId.StreamingSetup or GetReadyStepId.AutoSwitcher => true,
        _ => false
    };

    /// <summary>
    /// Rows for which this is true always show "Optional" in Pill, whatever their status or alert.
    /// LaunchControls always qualifies, and ScriptureAutoDisplay qualifies only while auto-detect
    /// is off.
    /// </summary>
    public static bool IsSpecialOptional(GetReadyStepId id, GetReadyInputs x) =>
        id == GetReadyStepId.LaunchControls ||
        (id == GetReadyStepId.ScriptureAutoDisplay && !x.ScriptureAutoDetectEnabled);

    /// <summary>
    /// Hides the ScriptureAutoDisplay step until the scripture module is unlocked and keeps every
    /// other step in DisplayOrder.
    /// </summary>
    public static IReadOnlyList<GetReadyStepId> Visible(GetReadyInputs x) =>
        DisplayOrder.Where(i => i != GetReadyStepId.ScriptureAutoDisplay || x.ScriptureModuleUnlocked).ToList();

    /// <summary>
    /// Returns one row per visible step, in display order. An empty skipped set simply means no
    /// step is shown as skipped.
    /// </summary>
    public static IReadOnlyList<GetReadyStep> Evaluate(GetReadyInputs x, IReadOnlySet<GetReadyStepId> skipped) =>
        Visible(x).Select(id => Evaluate(id, x, skipped)).ToList();

    /// <summary>
    /// Builds a single row. The required flag and subtitle always come from the inputs, even for a
    /// skipped step.
    /// </summary>
    public static GetReadyStep Evaluate(GetReadyStepId id, GetReadyInputs x, IReadOnlySet<GetReadyStepId> skipped)
    {
        // A step counts as skipped only when it is skippable and also in the set.
        var isSkipped = CanManuallySkip(id) && skipped.Contains(id);
        // When a step is skipped, its status becomes ManuallySkipped and its alert is set to null,
        // so Pill shows "Fine" rather than "Action".
        return new GetReadyStep(
            Id: id,
            Status: isSkipped ? GetReadyStepStatus.ManuallySkipped : Status(id, x),
            Subtitle: Subtitle(id, x),
            IsRequired: IsRequired(id),
            AlertText: isSkipped ? null : Alert(id, x)
        );
    }

    // --- helpers ---------------------------------------------------------

    private static int Percent(float v) => (int)(v * 100);

    /// <summary>
    /// Groups the AutoSwitcher outcome so that its status, subtitle and alert come from one
    /// decision.
    /// </summary>
    private record AutoSwitcherReadiness(GetReadyStepStatus Status, string? Subtitle, string? Alert);

    /// <summary>
    /// Runs the checks in order and returns at the first one that fails. For one unskipped row,
    /// Status, Subtitle and Alert each call this method, so it runs up to three times.
    /// </summary>
    private static AutoSwitcherReadiness AutoSwitcherState(GetReadyInputs x)
    {
        // A missing AutoSwitcher setup wins over every camera check.
        if (!x.AutoSwitcherConfigured)
            return new AutoSwitcherReadiness(
                GetReadyStepStatus.Incomplete,
                L10n.Get("Not configured"),
                L10n.Get("Add AutoSwitcher to a scene before going live."));

        // Counts every live camera, whether or not it has a group. The Cameras step, by contrast,
        // counts only cameras where HasGroup is true.
        var healthy = x.LiveCameras.Count;
        if (healthy == 0)
            return new AutoSwitcherReadiness(
                GetReadyStepStatus.Incomplete,
                L10n.Get("No cameras online"),
                L10n.Get("AutoSwitcher needs at least one live camera."));

        // A missing on-deck camera is a warning only with two or more cameras. For example, three
        // cameras with no on-deck camera give Warning, while one camera with no on-deck camera is
        // Complete, with the subtitle "1 healthy camera".
        if (healthy > 1 && !x.HasOnDeck)
            return new AutoSwitcherReadiness(
                GetReadyStepStatus.Warning,
                L10n.Get("Flagged — no on-deck camera"),
                L10n.Get("AutoSwitcher has not queued an on-deck camera yet."));

        // Chooses the singular or plural key and adds "+ on deck" when there is one. For example,
        // healthy = 3 with an on-deck camera gives the "%lld healthy cameras + on deck" key,
        // formatted with 3.
        var subtitle = healthy == 1
            ? (x.HasOnDeck ? L10n.Get("1 healthy camera + on deck") : L10n.Get("1 healthy camera"))
            : (x.HasOnDeck ? L10n.Get("%lld healthy cameras + on deck", healthy) : L10n.Get("%lld healthy cameras", healthy));
        // A ready AutoSwitcher has no alert, so Pill falls through to its status word and shows
        // "Ready".
        return new AutoSwitcherReadiness(GetReadyStepStatus.Complete, subtitle, null);
    }

    /// <summary>
    /// Adds a low-level note only when the volume is above 0.001 and below 0.6. Percent truncates
    /// the value, so 0.45 gives "Program level is at 45%", while 0.599 gives 59. The %% in the key
    /// produces a literal percent sign.
    /// </summary>
    private static string AppendLowLevel(string alert, GetReadyInputs x) =>
        (x.MasterVolume > 0.001f && x.MasterVolume < 0.6f)
            ? L10n.Get("%@ (Program level is at %lld%% — still low.)", alert, Percent(x.MasterVolume))
            : alert;

    // --- status + alerts -------------------------------------------------

    private static GetReadyStepStatus Status(GetReadyStepId id, GetReadyInputs x) => id switch
    {
        GetReadyStepId.AudioSource => (x.InputDeviceName == null) ? GetReadyStepStatus.Incomplete
            : (x.MasterVolume <= 0.001f) ? GetReadyStepStatus.Incomplete
            : (x.MasterVolume < 0.6f) ? GetReadyStepStatus.Warning
            : (x.HasInputSignal ? GetReadyStepStatus.Complete : GetReadyStepStatus.Incomplete),

        GetReadyStepId.Cameras => x.LiveCameras.Any(c => c.HasGroup) ? GetReadyStepStatus.Complete : GetReadyStepStatus.Incomplete,

        GetReadyStepId.DefaultScreen => (x.DefaultScreenMedia == null) ? GetReadyStepStatus.Incomplete : GetReadyStepStatus.Complete,

        GetReadyStepId.OverlayMedia => (x.MissingOverlayFiles.Count != 0) ? GetReadyStepStatus.Incomplete : GetReadyStepStatus.Complete,

        GetReadyStepId.RecordingLocation => (x.RecordingFolder == null) ? GetReadyStepStatus.Incomplete : GetReadyStepStatus.Complete,

        GetReadyStepId.StreamingSetup => (x.ConfiguredDestinations <= 0) ? GetReadyStepStatus.Incomplete : GetReadyStepStatus.Complete,

        GetReadyStepId.AutoSwitcher => AutoSwitcherState(x).Status,

        GetReadyStepId.ScriptureAutoDisplay =>
            !x.ScriptureAutoDetectEnabled ? GetReadyStepStatus.Incomplete
            : (x.MasterVolume <= 0.0001f ? GetReadyStepStatus.Incomplete : GetReadyStepStatus.Complete),

        _ => (x.IsRecording || x.IsBroadcasting) ? GetReadyStepStatus.Complete : GetReadyStepStatus.Incomplete,
    };

    /// <summary>
    /// The when guards let a step fall through to null when its condition fails. For example,
    /// OverlayMedia with no missing files has no alert. The AudioSource alert depends only on the
    /// mute flag, not on the step's status, and the RecordingLocation alert needs both the failed
    /// capture and a missing Stills folder.
    /// </summary>
    private static string? Alert(GetReadyStepId id, GetReadyInputs x) => id switch
    {
        GetReadyStepId.AudioSource when x.DidMuteForInternalMic =>
            AppendLowLevel(HelpText.Windows(L10n.Get("PelvaLia's app output is muted to stop the internal microphone feeding back. Recording and streaming are unaffected — use headphones, or unmute the app output in the Audio Mixer.")), x),

        GetReadyStepId.OverlayMedia when x.MissingOverlayFiles.Count > 0 =>
            HelpText.Windows(x.MissingOverlayFiles.Count == 1
                ? L10n.Get("1 overlay file needs attention. Relink each file below. If an image still won’t load, open it in Preview and use File › Export (or Save As) to replace it with a new PNG or JPEG.")
                : L10n.Get("%lld overlay files need attention. Relink each file below. If an image still won’t load, open it in Preview and use File › Export (or Save As) to replace it with a new PNG or JPEG.", x.MissingOverlayFiles.Count)),

        GetReadyStepId.RecordingLocation when x.StillCaptureFailedNoFolder && x.StillsFolder == null =>
            L10n.Get("Your snapshot failed because no Stills folder is designated. Choose a folder below, then capture again."),
        GetReadyStepId.AutoSwitcher =>
            AutoSwitcherState(x).Alert,

        _ => null,
    };

    // --- subtitles -------------------------------------------------------

    private static string? Subtitle(GetReadyStepId id, GetReadyInputs x) => id switch
    {
        GetReadyStepId.AudioSource => x.InputDeviceName switch
        {
            null => L10n.Get("No input device selected"),
            var name when x.MasterVolume <= 0.001f => L10n.Get("Output muted — using %@", name),
            var name when x.MasterVolume < 0.6f => L10n.Get("Volume low (%lld%%) — using %@", Percent(x.MasterVolume), name),
            var name => L10n.Get("Using %@", name),
        },

        GetReadyStepId.Cameras => x.LiveCameras.Count(c => c.HasGroup) switch
        {
            0 => L10n.Get("No cameras assigned"),
            1 => L10n.Get("1 camera assigned"),
            var n => L10n.Get("%lld cameras assigned", n),
        },

        GetReadyStepId.DefaultScreen => x.DefaultScreenMedia switch
        {
            null => L10n.Get("Falls back to black if no camera is healthy"),
            var m => Path.GetFileName(m),
        },

        GetReadyStepId.OverlayMedia => x.MissingOverlayFiles.Count switch
        {
            0 => L10n.Get("All saved overlay assets are accessible"),
            1 => L10n.Get("1 asset link needs attention"),
            var n => L10n.Get("%lld asset links need attention", n),
        },

        GetReadyStepId.RecordingLocation => x.RecordingFolder switch
        {
            null => L10n.Get("Not set"),
            var f => Path.GetFileName(f.TrimEnd('\\', '/')),
        },

        GetReadyStepId.StreamingSetup => x.ConfiguredDestinations switch
        {
            0 => L10n.Get("Not configured (skippable)"),
            1 => L10n.Get("1 destination ready"),
            var n => L10n.Get("%lld destinations ready", n),
        },

        GetReadyStepId.AutoSwitcher => AutoSwitcherState(x).Subtitle,

        GetReadyStepId.ScriptureAutoDisplay => !x.ScriptureAutoDetectEnabled ? L10n.Get("Off — call-outs won't be recognized")
            : (x.MasterVolume <= 0.0001f ? L10n.Get("No audio — Main Mix muted") : L10n.Get("Listening for verse call-outs")),

        _ => (x.IsRecording, x.IsBroadcasting) switch
        {
            (true, true) => L10n.Get("Recording and broadcasting"),
            (true, false) => L10n.Get("Recording"),
            (false, true) => L10n.Get("Broadcasting"),
            _ => "",
        },
    };

    /// <summary>
    /// True if any required row is Incomplete. Warning and ManuallySkipped rows do not count, and
    /// an empty sequence gives false.
    /// </summary>
    public static bool NeedsAttention(IEnumerable<GetReadyStep> steps) =>
        steps.Any(s => s.IsRequired && s.Status == GetReadyStepStatus.Incomplete);

    /// <summary>
    /// An empty list is never ready. Warning and ManuallySkipped rows pass, but an incomplete
    /// optional row does not, so a LaunchControls row that is neither recording nor broadcasting
    /// makes this false.
    /// </summary>
    public static bool AllReady(IReadOnlyCollection<GetReadyStep> steps) =>
        steps.Count > 0 && steps.All(s => s.Status != GetReadyStepStatus.Incomplete);

    // --- pills / descriptions ---------------------------------------------

    /// <summary>
    /// The right-hand status word for a row. A step carrying alert text is shown as an action
    /// ("Muted" for the audio source) rather than by its status.
    /// </summary>
    public static string Pill(GetReadyStep step, GetReadyInputs x)
    {
        // This check runs before the alert check, so a special optional row never shows "Action"
        // or "Muted".
        if (IsSpecialOptional(step.Id, x)) return L10n.Get("Optional");
        // Alert text outranks status: an AudioSource row with the mute alert shows "Muted" even
        // when its status is Complete.
        if (step.AlertText != null) return L10n.Get(step.Id == GetReadyStepId.AudioSource ? "Muted" : "Action");
        // A skipped row shows "Fine". Incomplete, and any other status, shows "Action" or
        // "Optional" depending on IsRequired.
        return step.Status switch
        {
            GetReadyStepStatus.Complete => L10n.Get("Ready"),
            GetReadyStepStatus.Warning => L10n.Get("Check"),
            GetReadyStepStatus.ManuallySkipped => L10n.Get("Fine"),
            _ => L10n.Get(step.IsRequired ? "Action" : "Optional"),
        };
    }

    /// <summary>
    /// Passes the chosen key through L10n.Get and then HelpText.Windows. ScriptureAutoDisplay and
    /// LaunchControls are not listed, so they take the discard arm.
    /// </summary>
    public static string Description(GetReadyStepId id) => HelpText.Windows(L10n.Get(id switch
    {
        GetReadyStepId.AudioSource =>
            "Pick the microphone or audio interface the program output should record from. The status dot turns green once PelvaLia sees actual signal.",
        GetReadyStepId.Cameras =>
            "Assign at least one live camera to a group (A, B, C, or D) and a number. Tap any row to set its group + number.",
        GetReadyStepId.DefaultScreen =>
            "Shown on program output when no camera is healthy. If you skip this, the output goes BLACK during fallback.",
        GetReadyStepId.OverlayMedia =>
            "Checks every saved overlay image, video, background, and replacement-media link. Relink buttons reconnect missing files or restore access without changing the overlay layout.",
        GetReadyStepId.RecordingLocation =>
            "Where PelvaLia writes recorded video plus captured media. Recording is required only if you intend to record; media is used for snapshots and received stills.",
        GetReadyStepId.StreamingSetup =>
            "Configure RTMP destinations for broadcasting. Skip this step if you don't plan to broadcast from PelvaLia.",
        GetReadyStepId.AutoSwitcher =>
            "AutoSwitcher rotates between healthy cameras automatically. Add it to your active scene and configure the group mix.",
        _ => ""
    }));
}
