/*
 * Builds a one-time, immutable snapshot of studio readiness facts from a live Studio for the
 * get-ready view model. From reads cameras, overlays, destinations, audio meters, configured
 * folders and scene state, and checks the file system for each configured path. It then copies the
 * results into init-only properties, so later changes to the studio do not show through. Failures
 * to read destinations count as zero destinations rather than ending the snapshot.
 */
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.GetReady;

public sealed record GetReadyInputs
{
    public string? InputDeviceName { get; init; }
    /// <summary>
    /// Defaults to full volume only when the record is built directly; From always copies the
    /// studio's value.
    /// </summary>
    public float MasterVolume { get; init; } = 1f;
    public bool HasInputSignal { get; init; }
    public bool DidMuteForInternalMic { get; init; }

    public IReadOnlyList<(string Name, bool HasGroup)> LiveCameras { get; init; } = Array.Empty<(string, bool)>();

    public string? DefaultScreenMedia { get; init; }
    public string? RecordingFolder { get; init; }
    public string? StillsFolder { get; init; }
    public bool StillCaptureFailedNoFolder { get; init; }

    public IReadOnlyList<(string OverlayName, string Kind)> MissingOverlayFiles { get; init; } = Array.Empty<(string, string)>();

    public int ConfiguredDestinations { get; init; }
    public bool AutoSwitcherConfigured { get; init; }
    public bool HasOnDeck { get; init; }
    public bool AutoSwitcherInActiveScene { get; init; }

    public string? ActiveSceneName { get; init; }

    /// <summary>
    /// When no unlock predicate is passed, From also reports the scripture module as unlocked.
    /// </summary>
    public bool ScriptureModuleUnlocked { get; init; } = true;
    public bool ScriptureAutoDetectEnabled { get; init; }

    public bool IsRecording { get; init; }
    public bool IsBroadcasting { get; init; }

    public static GetReadyInputs From(Studio s, Func<string, bool>? moduleUnlocked = null)
    {
        // A camera counts as live only when it is not graphic content and program sources report a
        // frame size for its id; with no program sources, no camera is live.
        var liveCameras = s.Cameras
            .Where(c => !c.IsGraphicContent && (s.ProgramSources?.TryGetFrameSize(c.Id, out _, out _) ?? false))
            .Select(c => (Name: c.DisplayName, HasGroup: s.Settings.GroupFor(c.Id).IsAssigned()))
            .ToList();

        // One overlay can add several entries, one per missing kind; blank or whitespace paths
        // mean the file is unset and are never reported.
        var missing = new List<(string, string)>();
        foreach (var o in s.Overlays)
        {
            CheckOverlayFile(o.ImagePath, "Image");
            CheckOverlayFile(o.VideoPath, "Video");
            CheckOverlayFile(o.ScriptureBackgroundImagePath, "Scripture Background Image");
            CheckOverlayFile(o.ScriptureBackgroundVideoPath, "Scripture Background Video");
            CheckOverlayFile(o.LowerThirdBackgroundImagePath, "Lower Third Background Image");
            CheckOverlayFile(o.LowerThirdBackgroundVideoPath, "Lower Third Background Video");
            CheckOverlayFile(o.CreditsBackgroundImagePath, "Credits Background Image");
            CheckOverlayFile(o.CreditsBackgroundVideoPath, "Credits Background Video");
            CheckOverlayFile(o.VisualEffects?.GreenScreenReplacementImagePath, "Green Screen Image");

            // The local function captures the loop variable o, so each entry carries the name of
            // the overlay being checked.
            void CheckOverlayFile(string? path, string kind)
            {
                if (!string.IsNullOrWhiteSpace(path) && !File.Exists(path))
                    missing.Add((o.Name, kind));
            }
        }

        PelvaLia.Core.Models.StudioScene? active = s.ActiveScene;
        int statDests;
        try
        {
            // A destination counts only when both its RTMP URL and stream key are non-empty; I/O,
            // permission and JSON errors give zero, while any other exception still propagates.
            statDests = s.LoadDestinations().Count(d => d.RtmpUrl.Length > 0 && d.StreamKey.Length > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            statDests = 0;
        }

        // With no audio engine or mixer, the signal check below is false.
        var audio = s.AudioEngine?.Mixer;

        // Returns the path only when it exists as the requested kind, so an unset path and a
        // missing one both become null.
        string? Existing(string? path, bool directory)
            => string.IsNullOrWhiteSpace(path) ? null : (directory ? Directory.Exists(path) : File.Exists(path)) ? path : null;

        // Input signal is true when loudness reports a signal or either master peak exceeds 0.001;
        // for example, peaks of 0.0005 and 0 with no loudness signal give false. The auto switcher
        // counts as in the active scene only through a visible scene overlay whose id resolves to
        // an auto-switcher overlay; ids with no match count as absent.
        return new GetReadyInputs
        {
            InputDeviceName = s.AudioEngine?.SelectedName,
            MasterVolume = s.MasterVolume,
            HasInputSignal = audio is { } m && (m.Loudness.HasSignal || m.MasterPeakLeft > 0.001f || m.MasterPeakRight > 0.001f),
            DidMuteForInternalMic = s.AudioEngine?.DidMuteForInternalMic ?? false,
            LiveCameras = liveCameras,
            DefaultScreenMedia = Existing(s.Settings.DefaultScreenMediaPath, directory: false),
            RecordingFolder = Existing(s.Settings.RecordingDirectory, directory: true),
            StillsFolder = Existing(s.Settings.StillsDirectory, directory: true),
            StillCaptureFailedNoFolder = s.StillCaptureFailedNoFolder,
            MissingOverlayFiles = missing,
            ConfiguredDestinations = statDests,
            AutoSwitcherConfigured = s.Overlays.Any(o => o.Type == PelvaLia.Core.Models.OverlayType.AutoSwitcher),
            HasOnDeck = s.ProgramAutoSwitcher?.NextSourceId != null,
            AutoSwitcherInActiveScene = active != null && active.Overlays.Any(so => so.IsVisible
                && s.Overlays.FirstOrDefault(o => o.Id == so.OverlayId)?.Type == PelvaLia.Core.Models.OverlayType.AutoSwitcher),
            ActiveSceneName = active?.Name,
            ScriptureModuleUnlocked = moduleUnlocked?.Invoke("ministry") ?? true,
            ScriptureAutoDetectEnabled = s.Settings.ScriptureAutoDetectEnabled,
            IsRecording = s.Recording?.IsRecording ?? false,
            IsBroadcasting = s.Broadcast?.IsBroadcasting ?? false
        };
    }
}
