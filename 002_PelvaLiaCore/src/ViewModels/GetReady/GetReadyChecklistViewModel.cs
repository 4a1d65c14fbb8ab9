using System.IO;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Media;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.GetReady;

/// <summary>The host-neutral state of the onboarding checklist: a mutable row-set over
/// <see cref="GetReadyChecklist.Evaluate"/> with expansion, persisted manual skips and the inline
/// actions the rows offer.</summary>
public sealed class GetReadyChecklistViewModel
{
    private readonly Studio _studio;
    private readonly Func<string, bool>? _moduleUnlocked;

    public GetReadyInputs Inputs { get; private set; } = new();
    public IReadOnlyList<GetReadyStep> Steps { get; private set; } = Array.Empty<GetReadyStep>();

    public GetReadyChecklistViewModel(Studio studio, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        _moduleUnlocked = moduleUnlocked;
        // Stored raw values that no longer parse drop out at OfType, ids that can no longer be
        // skipped drop out at Where, and ToHashSet collapses duplicates.
        Skipped = studio.Settings.GetReadyChecklistManualSkips
            .Select(GetReadyChecklist.FromRaw)
            .OfType<GetReadyStepId>()
            .Where(GetReadyChecklist.CanManuallySkip)
            .ToHashSet();
        // Runs after Skipped is filled, because Evaluate reads it to mark the skipped rows.
        Recompute();
    }

    /// <summary>Persisted manual skips ("it's fine, don't nag me"), hydrated from
    /// <c>Settings.GetReadyChecklistManualSkips</c> and written back on every toggle — so a dismissed
    /// optional step stays dismissed across launches.</summary>
    public HashSet<GetReadyStepId> Skipped { get; }

    public GetReadyStepId? Expanded { get; set; }

    public bool NeedsAttention => GetReadyChecklist.NeedsAttention(Steps);
    public bool AllReady => GetReadyChecklist.AllReady(Steps);

    public string HeaderText => AllReady
        ? L10n.Get("All set — you're ready to record / broadcast.")
        : L10n.Get("Walk through each step. Expand a row to configure.");

    /// <summary>Re-evaluates from a fresh snapshot. Passing null re-derives the inputs from the
    /// studio; a caller can also pass an explicit snapshot.</summary>
    public void Recompute(GetReadyInputs? inputs = null)
    {
        Inputs = inputs ?? GetReadyInputs.From(_studio, _moduleUnlocked);
        Steps = GetReadyChecklist.Evaluate(Inputs, Skipped);
    }

    public bool IsSpecialOptional(GetReadyStepId id) => GetReadyChecklist.IsSpecialOptional(id, Inputs);

    /// <summary>Expands/collapses a row. Special-optional rows are inline-actionable and never expand.</summary>
    public void Toggle(GetReadyStepId id)
    {
        // Tapping the row that is already expanded collapses it; any other row replaces the
        // current expansion.
        Expanded = (Expanded == id || IsSpecialOptional(id)) ? null : id;
    }

    /// <summary>Flips a step between user-vouched ("don't need it") and reverted — adds/removes the id,
    /// writes the persistence set back (display order), signals the settings change, and re-evaluates the rows.</summary>
    public void ToggleSkip(GetReadyStepId id)
    {
        if (!GetReadyChecklist.CanManuallySkip(id)) return;
        // Remove returns false when the id was absent, so a single lookup decides between un-skip
        // and skip.
        if (!Skipped.Remove(id)) Skipped.Add(id);
        // Written in DisplayOrder, so the stored list has the same order however the toggles
        // happened; only ids that appear in DisplayOrder get stored.
        _studio.Settings.GetReadyChecklistManualSkips =
            GetReadyChecklist.DisplayOrder.Where(Skipped.Contains).Select(GetReadyChecklist.Raw).ToList();
        _studio.SettingsChanged();
        Recompute();
    }

    /// <summary>Skip button title: "Marked as fine — undo skip" once vouched.</summary>
    public static string SkipTitle(GetReadyStep step) => step.Status == GetReadyStepStatus.ManuallySkipped
        ? L10n.Get("Marked as fine — undo skip")
        : L10n.Get("It's fine — skip this step");

    /// <summary>Last component of the recording folder, or "Not set".</summary>
    public string RecordingFolderText
    {
        get
        {
            var path = Inputs.RecordingFolder;
            // The trailing separator is trimmed first, so "D:\Shows\" gives "Shows" rather than an
            // empty name.
            return path is null ? L10n.Get("Not set") : Path.GetFileName(path.TrimEnd('\\', '/'));
        }
    }

    /// <summary>Last component of the stills folder, or "Uses recording folder" when unset.</summary>
    public string StillsFolderText
    {
        get
        {
            var path = Inputs.StillsFolder;
            return path is null ? L10n.Get("Uses recording folder") : Path.GetFileName(path.TrimEnd('\\', '/'));
        }
    }

    public void SetRecordingFolder(string path)
    {
        _studio.Settings.RecordingDirectory = path;
        // The bookmark is cleared so it does not stay paired with the newly chosen path.
        _studio.Settings.RecordingDirectoryBookmark = null;
        _studio.SettingsChanged();
        Recompute();
    }

    public void SetStillsFolder(string path)
    {
        _studio.Settings.StillsDirectory = path;
        _studio.Settings.StillsDirectoryBookmark = null;
        _studio.SettingsChanged();
        Recompute();
    }

    /// <summary>Saves a picked media file (image or video — decided by the extension) as the
    /// default screen media, clearing its stored bookmark.</summary>
    public void SetDefaultScreenMedia(string path)
    {
        _studio.Settings.DefaultScreenMediaPath = path;
        _studio.Settings.DefaultScreenMediaBookmark = null;
        // The extension is compared without its dot, so "clip.mp4" is checked as "mp4"; anything
        // not in VideoExtensions, including a path with no extension, is saved as Image.
        _studio.Settings.DefaultScreenMediaType =
            MediaItem.VideoExtensions.Contains(Path.GetExtension(path).TrimStart('.'))
                ? DefaultScreenMediaType.Video : DefaultScreenMediaType.Image;
        _studio.SettingsChanged();
        Recompute();
    }

    /// <summary>
    /// A missing scene name becomes an empty string in the title.
    /// </summary>
    public string AddAutoSwitcherTitle =>
        L10n.Get("Add AutoSwitcher to %@", Inputs.ActiveSceneName ?? "");

    /// <summary>"Running on X" caption naming the active scene.</summary>
    public string RunningOnText => L10n.Get("Running on %@.", Inputs.ActiveSceneName ?? "");

    /// <summary>Adds + shows a default AutoSwitcher overlay on the active scene.</summary>
    public void AddAutoSwitcherToActiveScene()
    {
        var scene = _studio.ActiveScene;
        // With no active scene nothing happens, and no overlay is created.
        if (scene is null) return;
        var overlay = _studio.AddOverlay(OverlayFactory.DefaultAutoSwitcher());
        _studio.AddOverlayToScene(scene, overlay, visible: true);
        Recompute();
    }

    /// <summary>
    /// The plural suffix is empty only for exactly 1, so 0 reads "0 destinations".
    /// </summary>
    public string DestinationsText => L10n.Get("%lld destination%@ with credentials", Inputs.ConfiguredDestinations, Inputs.ConfiguredDestinations == 1 ? "" : "s");

    public string ScriptureActionTitle => _studio.Settings.ScriptureAutoDetectEnabled
        ? L10n.Get("Stop Scripture Auto Display") : L10n.Get("Start Scripture Auto Display");

    public void ToggleScriptureAutoDisplay()
    {
        _studio.Settings.ScriptureAutoDetectEnabled = !_studio.Settings.ScriptureAutoDetectEnabled;
        _studio.SettingsChanged();
        Recompute();
    }

    public string RecordTitle => Inputs.IsRecording ? L10n.Get("Stop Recording") : L10n.Get("Record");
    public string BroadcastTitle => Inputs.IsBroadcasting ? L10n.Get("Stop Broadcast") : L10n.Get("Broadcast");

    /// <summary>
    /// The branch follows the last Inputs snapshot, not the live studio state; Recompute then
    /// refreshes that snapshot.
    /// </summary>
    public void ToggleRecording() { if (Inputs.IsRecording) _studio.StopRecording(); else _studio.StartRecording(false); Recompute(); }

    public async Task ToggleBroadcastAsync()
    {
        // Recompute runs only after the start or stop call has completed.
        if (Inputs.IsBroadcasting) await _studio.StopBroadcastAsync(); else await _studio.StartBroadcastAsync();
        Recompute();
    }

    /// <summary>"<file> · <reason>" lines for the configured-but-missing / unreadable overlays.</summary>
    public IReadOnlyList<string> MissingOverlayLines =>
        Inputs.MissingOverlayFiles.Select(m => $"{m.OverlayName} · {L10n.Get(m.Kind)}").ToList();
}
