using System;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Models;
using PelvaLia.Core.Recording;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// Wires the creators packs' hosts.
/// </summary>
/// <remarks>
/// A pack calls its host, and the host is a function the shell supplies.
/// </remarks>
public static class CreatorsHosting
{
    /// <summary>Hand every pack its host.</summary>
    public static void Wire(ShellViewModel shell)
    {
        var studio = shell.Studio;

        // ---- Movie ---------------------------------------------------------
        studio.Movie.Markers = () => studio.Recording?.Markers.Sidecar?.Markers ?? [];
        studio.Movie.HasSidecar = () => studio.Recording?.Markers.Sidecar is not null;
        studio.Movie.RecordingPath = () => studio.Recording?.ProgramPath;

        // Without a recorder the mark is dropped.
        studio.Movie.Mark = (kind, label, detail) => studio.Recording?.Markers.Mark(kind, label, detail);
        // == true maps a missing recorder to false.
        studio.Movie.IsRecording = () => studio.Recording?.IsRecording == true;
        studio.Movie.TimecodeRate = () => studio.Settings.TimecodeRate;
        studio.Movie.Transient = (text, seconds) => shell.ShowTransient(text, seconds);

        // Present the slate layer on Program.
        studio.Movie.EnsureSlateLayerOnProgram = () => EnsureSlate(studio);

        // ---- Teleprompter take host ---------------------------------------
        // A take starts and stops the recorder on its own. The seeds remember that the
        // take armed the recording — so a take never stops a recording the operator
        // started — and prepare the file behind GO.
        bool warming = false;
        var prompterTakes = studio.TeleprompterTakeHost;
        // && binds tighter than ||, so the flag alone makes this true. That covers a prepare
        // before the recorder reports Preparing.
        prompterTakes.IsRecordingOrWarmingUp = () =>
            warming || studio.Recording is { } r
                    && (r.IsRecording || r.State == RecordingState.Preparing);
        prompterTakes.EnsureRecordingFolder = () =>
        {
            if (studio.HasRecordingDirectory) return true;
            // No folder → no file: present the Broadcast panel where the folder is chosen.
            shell.Tray.Present(TraySurface.Panel(PanelType.Broadcast));
            return false;
        };
        prompterTakes.SetWarmingUp = on => warming = on;
        // The prepare runs off the caller's thread. Failure returns the reason.
        prompterTakes.Prepare = () => Task.Run<string?>(() =>
        {
            // A missing recorder or directory returns null, the same as success, so no error is
            // shown.
            if (studio.Recording is not { } recorder) return null;
            // Only RecordingException becomes a message. Any other exception faults the returned
            // task.
            try
            {
                var directory = RecordingConfigFactory.ResolveDirectory(studio.Settings);
                if (directory is null) return null;
                // Without a context provider the default arm context is used.
                var arm = studio.RecordingContext?.Invoke() ?? new RecordingArmContext();
                recorder.Prepare(RecordingConfigFactory.From(studio.Settings, directory,
                    arm.ProResUnlocked, arm.DualProgramActive, arm.CleanFeedEnabled,
                    arm.FeedNames, arm.RegisteredCompanionIds, arm.SourceNames));
                return null;   // nothing to report
            }
            catch (RecordingException ex) { return ex.Message; }
        });
        prompterTakes.Commit = () =>
        {
            studio.Recording?.Commit();   // the prepared file
            // Cleared after Commit, so the host reads busy for the whole handoff.
            warming = false;
        };
        prompterTakes.CancelPrepared = () => studio.Recording?.CancelPrepared();
        prompterTakes.ShowError = message => shell.ShowTransient(message);
    }

    /// <summary>
    /// Get the Slate overlay on Program, creating it if there is none.
    /// </summary>
    private static void EnsureSlate(Studio studio)
    {
        // Reusing the first Slate overlay keeps repeated calls from adding duplicates.
        var overlay = studio.Overlays.FirstOrDefault(o => o.Type == OverlayType.Slate);
        if (overlay is null)
        {
            overlay = OverlayFactory.Slate("Slate");
            studio.Overlays.Add(overlay);
        }

        // With no active scene the overlay is added but not shown. Changed is raised either way.
        if (studio.ActiveScene is not null) studio.SetOverlayVisible(overlay, true);
        studio.Changed();
    }
}
