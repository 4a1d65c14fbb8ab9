using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>A row in the fallback/next scene picker.</summary>
public sealed record SceneChoice(Guid? Id, string Label);

/// <summary>
/// A scene's settings — identity, shortcut, switch type and duration, fallback/next
/// scenes.
/// </summary>
public sealed class SceneSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Every edit writes straight into Scene and then calls TriggerAutosave on the studio, so there
    /// is no separate save or cancel step.
    /// </summary>
    private readonly State.Studio _studio;

    public SceneSettingsViewModel(State.Studio studio, Models.StudioScene scene)
    {
        _studio = studio;
        Scene = scene;
    }

    public Models.StudioScene Scene { get; }

    /// <summary>The scene's name.</summary>
    public string Name
    {
        get => Scene.Name;
        set
        {
            // An unchanged name returns early, so retyping the same text neither autosaves nor
            // raises notifications.
            if (Scene.Name == value)
            {
                return;
            }

            Scene.Name = value;
            _studio.TriggerAutosave();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedSummary));
        }
    }

    /// <summary>The scene's shortcut, empty when unassigned.</summary>
    public string Shortcut => Scene.KeyboardShortcut;

    /// <summary>The shortcut as a button label, with the assign prompt when empty.</summary>
    public string ShortcutText =>
        string.IsNullOrEmpty(Scene.KeyboardShortcut) ? L10n.Get("Assign…") : Scene.KeyboardShortcut;

    /// <summary>Whether the scene is locked against switching.</summary>
    public bool IsLocked
    {
        get => Scene.IsLocked;
        set
        {
            Scene.IsLocked = value;
            _studio.TriggerAutosave();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedSummary));
        }
    }

    /// <summary>The first scene or overlay already using <paramref name="shortcut"/>, else null.</summary>
    public string? ConflictFor(string? shortcut)
    {
        // A blank or null key never conflicts, which is what lets SetShortcut clear a shortcut.
        if (string.IsNullOrWhiteSpace(shortcut))
        {
            return null;
        }

        // Matching trims and ignores case, so " l" collides with a scene keyed "L". This scene is
        // skipped, so keeping its own key is allowed.
        var key = shortcut.Trim();
        var taken = _studio.Scenes.FirstOrDefault(s => s.Id != Scene.Id
                                                    && string.Equals(
                                                        s.KeyboardShortcut, key, StringComparison.OrdinalIgnoreCase));
        if (taken != null)
        {
            return L10n.Get("Taken: %@", taken.Name);
        }

        // Overlays are checked only after scenes, so when both hold the key the scene's name is
        // the one reported.
        var overlay = _studio.Overlays.FirstOrDefault(
            o => string.Equals(o.KeyboardShortcut, key, StringComparison.OrdinalIgnoreCase));
        return overlay != null ? L10n.Get("Taken: %@", overlay.Name) : null;
    }

    /// <summary>Assigns the shortcut (empty → none). False-with-no-change when taken or reserved.</summary>
    public bool SetShortcut(string? shortcut)
    {
        // Whitespace-only input is stored as null, not empty. Other input is stored trimmed, with
        // its case kept.
        var trimmed = string.IsNullOrWhiteSpace(shortcut) ? null : shortcut.Trim();
        // The conflict check runs before any write, so a refused key leaves the scene untouched
        // and triggers no autosave.
        if (ConflictFor(trimmed) != null || (OverlayShortcuts.Normalize(trimmed) is { } key && Profiles.ProfileLoader.ReservedShortcuts.Contains(key)))
        {
            return false;
        }

        Scene.KeyboardShortcut = trimmed;
        _studio.TriggerAutosave();
        OnPropertyChanged(nameof(Shortcut));
        OnPropertyChanged(nameof(ShortcutText));
        OnPropertyChanged(nameof(SelectedSummary));
        return true;
    }

    /// <summary>The row-trigger caption, e.g. <c>"Program · key L · locked"</c>.</summary>
    public string SelectedSummary => IsLockedSummary();

    private string IsLockedSummary()
    {
        var shortcut = Scene.KeyboardShortcut;
        // The lock is mentioned only alongside a key; a locked scene without one reads "Name · no
        // key".
        if (!string.IsNullOrEmpty(shortcut) && Scene.IsLocked)
        {
            return L10n.Get("%@ · key %@ · locked", Scene.Name, shortcut);
        }

        return !string.IsNullOrEmpty(shortcut)
            ? L10n.Get("%@ · key %@", Scene.Name, shortcut)
            : L10n.Get("%@ · no key", Scene.Name);
    }

    /// <summary>Whether the type follows the project default.</summary>
    public bool FollowsDefault => Scene.TransitionFollowsDefault;

    /// <summary>The menu top's label — names the project default.</summary>
    public string DefaultTypeLabel =>
        L10n.Get("Default (%@)", Models.TransitionInfo.DisplayName(_studio.Settings.DefaultTransitionType));

    /// <summary>The checked type — null for the default item.</summary>
    public ProgramTransitionType? SelectedType => FollowsDefault ? null : Scene.TransitionType;

    /// <summary>The menu's sections: each category with its types.</summary>
    public static IReadOnlyList<(Models.TransitionCategory, IReadOnlyList<ProgramTransitionType>)>
        TransitionMenu { get; } =
        Enum.GetValues<Models.TransitionCategory>()
            .Select(c => (c, (IReadOnlyList<ProgramTransitionType>)
                Models.TransitionInfo.InCategory(c).ToList())).ToList();

    /// <summary>Sets the type; null = follow the project default.</summary>
    public void SetTransitionType(ProgramTransitionType? type)
    {
        // Choosing the default leaves the stored TransitionType in place, so the scene's last own
        // type is still held. SelectedType, ShowsStingerPicker and TransitionSummary ignore it
        // while FollowsDefault is true.
        if (type is { } chosen)
        {
            Scene.TransitionType = chosen;
            Scene.TransitionFollowsDefault = false;
        }
        else
        {
            Scene.TransitionFollowsDefault = true;
        }

        _studio.TriggerAutosave();
        OnPropertyChanged(nameof(SelectedType));
        OnPropertyChanged(nameof(FollowsDefault));
        OnPropertyChanged(nameof(TransitionSummary));
        OnPropertyChanged(nameof(ShowsStingerPicker));
    }

    /// <summary>Whether the stinger controls show — the scene's own type is stinger.</summary>
    public bool ShowsStingerPicker =>
        !Scene.TransitionFollowsDefault && Scene.TransitionType == ProgramTransitionType.Stinger;

    /// <summary>The chosen stinger's name — its file name without extension — else null.</summary>
    public string? StingerVideoName
    {
        get
        {
            // Null parameters, a null path and an empty path all read as no choice.
            var path = Scene.TransitionParameters?.StingerVideoPath;
            if (path is not { Length: > 0 })
            {
                return null;
            }

            // Backslashes become slashes first, so a Windows-style path still yields its last
            // segment on any platform. For example, "clips\wipe.mov" gives "wipe".
            var name = path.Replace('\\', '/').Split('/')[^1];
            return System.IO.Path.GetFileNameWithoutExtension(name);
        }
    }

    /// <summary>The picker button's text: the stinger's name, or "None chosen" before a choice.</summary>
    public string StingerVideoLabel => StingerVideoName ?? L10n.Get("None chosen");

    /// <summary>The picker button's action: "Choose Video…" before a choice, else "Change…".</summary>
    public string StingerChooseLabel =>
        StingerVideoName == null ? L10n.Get("Choose Video…") : L10n.Get("Change…");

    /// <summary>
    /// The cut point slider: where during the stinger the switch happens, 10–90%, 50%
    /// by default.
    /// </summary>
    public double StingerCutPoint
    {
        get => Scene.TransitionParameters?.StingerTransitionPoint ?? 0.5;
        // The first write creates the parameters. Values are clamped to 0.1–0.9, so 0.95 stores
        // 0.9 and reads "90%". Reads fall back to 0.5 while nothing is stored.
        set
        {
            (Scene.TransitionParameters ??= new Models.TransitionParameters())
                .StingerTransitionPoint = Math.Clamp(value, 0.1, 0.9);
            _studio.TriggerAutosave();
            OnPropertyChanged();
            OnPropertyChanged(nameof(StingerCutText));
        }
    }

    /// <summary>The cut's slider read-out — "50%".</summary>
    public string StingerCutText => $"{(int)Math.Round(StingerCutPoint * 100)}%";

    /// <summary>
    /// The length note under the picker — says the transition lasts the whole video.
    /// </summary>
    public string StingerLengthNote =>
        L10n.Get("The transition lasts as long as the video: %@.", FormatCrossfade(Scene.CrossfadeDuration));

    /// <summary>Why the last stinger choice was refused, else null.</summary>
    public string? StingerProblem { get; private set; }

    /// <summary>Stores a picked video and its length; the length becomes the transition's.</summary>
    public void UseStingerVideo(string path, double? seconds)
    {
        // Cleared first, so a good pick removes the message left by an earlier refusal.
        StingerProblem = null;
        // Null means the video couldn't be read, and NaN, infinity, zero or a negative length are
        // refused too. In every refused case nothing on the scene changes and no autosave happens.
        if (seconds is not { } length)
        {
            StingerProblem = L10n.Get("That video couldn't be opened. Try a .mov or .mp4 file.");
        }
        else if (!double.IsFinite(length) || length <= 0)
        {
            StingerProblem = L10n.Get("That video has no length. Try another file.");
        }
        else
        {
            var parameters = Scene.TransitionParameters ??= new Models.TransitionParameters();
            parameters.StingerVideoPath = path;
            // Any bookmark held for the previous video is dropped along with its path.
            parameters.StingerVideoBookmark = null;
            // An existing cut point is kept when the video is replaced; only a missing one becomes
            // 0.5.
            if (parameters.StingerTransitionPoint == null)
            {
                parameters.StingerTransitionPoint = 0.5;
            }

            // The video's length overwrites the crossfade duration. For example, a 1.8-second
            // stinger makes the duration 1.8 and puts the slider at the 1.75 stop.
            Scene.CrossfadeDuration = length;
            _studio.TriggerAutosave();
        }

        // Notifications are raised on both paths, so a refusal message shows even though nothing
        // was stored.
        OnPropertyChanged(nameof(StingerProblem));
        OnPropertyChanged(nameof(StingerVideoName));
        OnPropertyChanged(nameof(StingerVideoLabel));
        OnPropertyChanged(nameof(StingerChooseLabel));
        OnPropertyChanged(nameof(StingerLengthNote));
        OnPropertyChanged(nameof(TransitionSummary));
    }

    /// <summary>Durations, in seconds, the slider snaps to (0 is "cut").</summary>
    public static readonly double[] DurationStops =
        [0, 0.06, 0.125, 0.25, 0.35, 0.5, 0.65, 0.75, 1, 1.25, 1.5, 1.75, 2, 2.5, 3];

    /// <summary>The stop index the slider shows for a scene's duration.</summary>
    public int DurationIndex
    {
        // A duration that isn't a stop snaps to the nearest one for display only. For example, 2.2
        // shows stop 12 (2s) while 2.2 stays stored.
        get => IndexOfNearest(Scene.CrossfadeDuration);
        // Out-of-range indices are clamped, so 20 becomes the last stop, 3 seconds. The stop's
        // exact value goes through Duration, so it autosaves and notifies.
        set => Duration = DurationStops[Math.Clamp(value, 0, DurationStops.Length - 1)];
    }

    /// <summary>Sets the crossfade duration in seconds (0 = cut).</summary>
    public double Duration
    {
        get => Scene.CrossfadeDuration;
        set
        {
            // No range check here; zero or below is shown as "Cut" by FormatCrossfade.
            Scene.CrossfadeDuration = value;
            _studio.TriggerAutosave();
            OnPropertyChanged();
            OnPropertyChanged(nameof(DurationIndex));
            OnPropertyChanged(nameof(DurationText));
            OnPropertyChanged(nameof(TransitionSummary));
        }
    }

    /// <summary>The slider position nearest to a duration; ties go to the lower stop.</summary>
    public static int IndexOfNearest(double seconds) =>
        Enumerable.Range(0, DurationStops.Length)
            .OrderBy(i => Math.Abs(DurationStops[i] - seconds))
            .First();

    /// <summary>"0.25s" / "Cut".</summary>
    public static string FormatCrossfade(double seconds) =>
        seconds <= 0 ? L10n.Get("Cut") : seconds.ToString("0.###", CultureInfo.InvariantCulture) + "s";

    /// <summary>The duration's text, e.g. "0.25s" / "Cut".</summary>
    public string DurationText => FormatCrossfade(Scene.CrossfadeDuration);

    /// <summary>The collapsed pill's caption, e.g. "Fade · 0.5s".</summary>
    public string TransitionSummary =>
        (FollowsDefault ? DefaultTypeLabel : Models.TransitionInfo.DisplayName(Scene.TransitionType))
        + " · " + FormatCrossfade(Scene.CrossfadeDuration);

    /// <summary>The scene to fall back to; null for none.</summary>
    public Guid? FallbackSceneId
    {
        get => Scene.FallbackSceneId;
        set
        {
            // The id isn't checked against the scene list. An unknown id is stored as given and
            // shown as "none".
            Scene.FallbackSceneId = value;
            _studio.TriggerAutosave();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SequenceSummary));
        }
    }

    /// <summary>The scene that follows this one; null for none.</summary>
    public Guid? NextSceneId
    {
        get => Scene.NextSceneId;
        set
        {
            Scene.NextSceneId = value;
            _studio.TriggerAutosave();
            OnPropertyChanged();
            OnPropertyChanged(nameof(SequenceSummary));
        }
    }

    /// <summary>The fallback picker's items: None, optionally the two screen sentinels, then the other scenes.</summary>
    public IReadOnlyList<SceneChoice> FallbackChoices(bool includeSentinels)
    {
        // The None row carries a null id, which the setters store as no fallback or next scene.
        var list = new List<SceneChoice> { new(null, L10n.Get("None")) };
        if (includeSentinels)
        {
            list.Add(new SceneChoice(Models.StudioScene.DefaultScreenFallbackId,
                L10n.Get("Default Screen")));
            list.Add(new SceneChoice(Models.StudioScene.BlackScreenFallbackId,
                L10n.Get("Black Screen")));
        }

        // This scene is left out so it can't fall back to or follow itself.
        list.AddRange(_studio.Scenes.Where(s => s.Id != Scene.Id)
            .Select(s => new SceneChoice(s.Id, s.Name)));
        return list;
    }

    /// <summary>The next-scene picker's items: the None entry, then the other scenes.</summary>
    public IReadOnlyList<SceneChoice> NextChoices =>
    [
        new(null, L10n.Get("None")),
        .. _studio.Scenes.Where(s => s.Id != Scene.Id).Select(s => new SceneChoice(s.Id, s.Name))
    ];

    private string SceneLabel(Guid? id)
    {
        if (id == null)
        {
            return L10n.Get("none");
        }

        // The sentinel ids are matched before the scene lookup, so they get their own labels.
        if (id == Models.StudioScene.DefaultScreenFallbackId)
        {
            return L10n.Get("Default Screen");
        }

        if (id == Models.StudioScene.BlackScreenFallbackId)
        {
            return L10n.Get("Black Screen");
        }

        // An id that matches no scene reads "none", just like an unset one.
        return _studio.SceneById(id.Value)?.Name ?? L10n.Get("none");
    }

    /// <summary>The collapsed pill's sequence caption, e.g. "Fallback Default Screen · next none".</summary>
    public string SequenceSummary => L10n.Get("Fallback %@ · next %@",
        SceneLabel(Scene.FallbackSceneId), SceneLabel(Scene.NextSceneId));

    /// <summary>Resets the scene's effects and every source's.</summary>
    public void ResetAllEffects()
    {
        // Fresh instances replace the old ones, so the scene and each source hold separate
        // objects. No property notifications are raised here.
        Scene.VisualEffects = new Models.VisualEffects();
        foreach (var source in Scene.Sources)
        {
            source.VisualEffects = new Models.VisualEffects();
        }

        _studio.TriggerAutosave();
    }
}
