using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Shell;

// Problem detection, shared by the surfaces that show it. The PURE rules here take plain flags and
// return ordered (Id, sentence, fix label, fix command, details) problems, so they are unit-testable
// WITHOUT a Studio; the state-read that builds the inputs from a running Studio is a separate step.

/// <summary>One detected problem: a stable id, the sentence to show, the plain-language fix label and
/// the command that performs it (both empty when there is nothing to do), and an optional side-tray
/// surface for "Review" (a StalePoolReview for the missing-camera set).</summary>
public sealed record BasicProblem(
    string Id,
    string Sentence,
    string? FixLabel = null,
    string? FixCommand = null,
    TraySurface? Details = null);

/// <summary>The faults a Studio is in at a given instant: the raw flags the surfaces gather. Separate from
/// the rules that turn them into user-facing problems, so the rules are pure and tested.</summary>
public sealed record BasicProblemInputs(
    bool AudioMuted = false,
    bool OutputRunning = false,
    string? StreamError = null,
    string? RecordingError = null,
    bool RecordingErrorIsDisk = false,
    IReadOnlyList<string>? MissingCameras = null,
    // (name, percent) of each low-battery camera, for example ("iPhone", 12) renders "iPhone battery is low (12%)".
    IReadOnlyList<(string Name, int Percent)>? LowBattery = null,
    string? PendingApproval = null,
    bool CompanionServerStopped = false,
    // Phone cameras are connected but no video frames are coming through.
    bool LocalNetworkBlocked = false,
    IReadOnlyList<(string Name, string Reason)>? SkippedCameras = null,
    bool ShowingDefaultScreen = false,
    bool NoCameras = false,
    bool UncleanExit = false);

/// <summary>The rules. Pure: same inputs, same problems, in the same (shared) order.</summary>
public static class BasicProblems
{
    /// <summary>The problems for these inputs, in a fixed order, with their sentences and fix labels
    /// produced through <see cref="L10n"/>.</summary>
    public static IReadOnlyList<BasicProblem> List(BasicProblemInputs i)
    {
        // Problems appear in the order these checks add them, and every surface shows that order,
        // so moving a block reorders them everywhere.
        List<BasicProblem> problems = [];

        // The technical-state rules follow the same order across every surface.
        if (i.AudioMuted && i.OutputRunning)
        {
            // A muted master only matters while recording or broadcasting. A mute with nothing
            // running adds no problem.
            problems.Add(new BasicProblem(
                Id: "audio",
                Sentence: L10n.Get("No audio is reaching the recording or the stream. Check to see if audio is muted."),
                FixLabel: L10n.Get("Use Instead"),
                FixCommand: "live.audio.mute",
                Details: TraySurface.AudioMixer()));
        }

        // An empty StreamError is treated the same as null, meaning no problem.
        if (!string.IsNullOrEmpty(i.StreamError))
        {
            problems.Add(new BasicProblem(
                Id: "stream.failed",
                Sentence: i.StreamError,
                Details: TraySurface.Settings("streaming")));
        }

        // The disk-space case gets the action: the Settings destination the error already names.
        if (!string.IsNullOrEmpty(i.RecordingError))
        {
            problems.Add(new BasicProblem(
                Id: "recording",
                Sentence: i.RecordingError,
                FixLabel: i.RecordingErrorIsDisk ? L10n.Get("Record Elsewhere") : null,
                FixCommand: i.RecordingErrorIsDisk ? "settings.recording" : null,
                Details: TraySurface.Settings("recording")));
        }

        // The pattern accepts only a non-null list with at least one name. One name is shown by
        // name; two or more show only the count.
        if (i.MissingCameras is { Count: > 0 } missing)
        {
            problems.Add(new BasicProblem(
                Id: "cameras.missing",
                Sentence: missing.Count == 1
                    ? L10n.Get("%@ is not connected.", missing[0])
                    : L10n.Get("%lld cameras are not connected.", missing.Count),
                FixLabel: L10n.Get("Keep All"),
                FixCommand: null,
                Details: TraySurface.StalePoolReview()));
        }

        // A null list adds nothing. Each entry adds its own problem with the id "battery." plus
        // the name, so two entries with the same name give duplicate ids.
        foreach ((string name, int percent) in i.LowBattery ?? [])
        {
            problems.Add(new BasicProblem(
                Id: "battery." + name,
                Sentence: L10n.Get("%@ battery is low (%lld%%).", name, percent),
                FixLabel: L10n.Get("Use Battery Saver")));
        }

        // A pending approval takes precedence over a stopped server, so at most one companion
        // problem is ever listed.
        if (!string.IsNullOrEmpty(i.PendingApproval))
        {
            problems.Add(new BasicProblem(
                Id: "companion.approval",
                Sentence: L10n.Get("%@ is asking to connect as a camera.", i.PendingApproval),
                FixLabel: L10n.Get("Accept"),
                FixCommand: null,
                Details: TraySurface.CompanionRegistration()));
        }
        else if (i.CompanionServerStopped)
        {
            problems.Add(new BasicProblem(
                Id: "companion.server",
                Sentence: L10n.Get("Phone cameras cannot connect because the companion server is stopped."),
                FixLabel: L10n.Get("Start Server"),
                Details: TraySurface.Settings("companionDevices")));
        }

        if (i.LocalNetworkBlocked)
        {
            problems.Add(new BasicProblem(
                Id: "localNetwork",
                Sentence: L10n.Get("Cameras connected, but no video is coming through"),
                FixLabel: L10n.Get("Retry now"),
                FixCommand: "live.cameras.refresh"));
        }

        // The id is "skipping." plus the name, so two entries with the same name give duplicate
        // ids.
        foreach ((string name, string reason) in i.SkippedCameras ?? [])
        {
            problems.Add(new BasicProblem(
                Id: "skipping." + name,
                Sentence: L10n.Get("The AutoSwitcher is skipping %@: %@", name, reason)));
        }

        // The Default Screen problem replaces the no-cameras advice, because the fallback is
        // already covering the black output that advice warns about.
        if (i.ShowingDefaultScreen)
        {
            problems.Add(new BasicProblem(
                Id: "fallback",
                Sentence: L10n.Get("No camera is usable, so the program is showing the Default Screen."),
                Details: TraySurface.Settings("defaultScreen")));
        }
        else if (i.NoCameras)
        {
            problems.Add(new BasicProblem(
                Id: "noCameras",
                Sentence: L10n.Get("No cameras are available. Set a Default Screen image or graphic to prevent black output."),
                Details: TraySurface.Settings("defaultScreen")));
        }

        if (i.UncleanExit)
        {
            // Everything is fine NOW: this is about the last session ending, so it has no action.
            problems.Add(new BasicProblem(
                Id: "unclean",
                Sentence: L10n.Get("PelvaLia did not close normally last time. The diagnostic log records why."),
                Details: TraySurface.Settings("general")));
        }

        // When no flag is set, this returns an empty list rather than null.
        return problems;
    }

    /// <summary>Builds the inputs from a running <see cref="Studio"/>. This is the only coupling the problem
    /// detector has to the state store, kept in one place so the surfaces call it rather than each
    /// re-deriving faults.</summary>
    public static BasicProblemInputs Read(Studio studio)
    {
        RecordingService? recording = studio.Recording;
        Guid? program = studio.ProgramSourceId;
        // A null recording or broadcast service counts as not running, so it can't trigger the
        // muted-audio problem.
        bool recordingNow = recording?.IsRecording ?? false;
        bool broadcasting = studio.Broadcast?.IsBroadcasting ?? false;
        bool recordingFailed = recording is not null && recording.State == RecordingState.Error;
        // The null-forgiving operator is sound here because recordingFailed is only true when
        // recording is not null.
        string? recordingError = recordingFailed ? recording!.ErrorMessage : null;

        // The disk flag is a case-insensitive substring test: "Not enough disk Space" sets it,
        // while "Encoder failed" does not. NoCameras needs both no program source and an empty
        // camera list. A master volume of zero or below counts as muted.
        return new BasicProblemInputs(
            AudioMuted: studio.MasterVolume <= 0f,
            OutputRunning: recordingNow || broadcasting,
            StreamError: studio.Broadcast?.StartError,
            RecordingError: recordingError,
            RecordingErrorIsDisk: !string.IsNullOrEmpty(recordingError) && recordingError!.Contains("space", StringComparison.OrdinalIgnoreCase),
            // Missing cameras, battery, server presence and registration are not read here.
            MissingCameras: null,
            LowBattery: null,
            PendingApproval: null,
            CompanionServerStopped: false,
            LocalNetworkBlocked: false,
            SkippedCameras: null,
            ShowingDefaultScreen: studio.Fallback.Phase == FallbackPhase.DefaultScreen,
            NoCameras: program is null && studio.Cameras.Count == 0,
            UncleanExit: false);
    }
}
