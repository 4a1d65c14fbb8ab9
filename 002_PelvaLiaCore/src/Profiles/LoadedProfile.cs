using System.Text.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Profiles;

// A profile's runtime state plus the load reconciliation. ProfileLoader keeps enough to build the
// AutoScene + default switcher when a profile has none.

/// <summary>
/// Everything a profile becomes at runtime: the collections plus the settings they further imply.
/// <see cref="ProfileLoader.Load"/> is the single place the embedded AutoScene guarantee and the
/// reserved shortcut rules are enforced, whichever way the profile arrived.
/// </summary>
public sealed class LoadedProfile
{
    public required Profile Profile { get; init; }
    public required List<StudioScene> Scenes { get; init; }
    public required List<Overlay> Overlays { get; init; }

    /// <summary>The scene to make live: the saved active scene when the profile still holds it, otherwise the AutoScene.</summary>
    public Guid? ActiveSceneId { get; init; }

    public required AutoLevels AutoLevels { get; init; }
    public required Dictionary<Guid, JsonElement> PtzConfigs { get; init; }
    public required List<JsonElement> ActionSchedule { get; init; }
    public JsonElement? TeleprompterScript { get; init; }

    /// <summary>True when this load is the launch restore of the workspace saved at last quit; a genuine profile switch passes false.</summary>
    public bool IsLaunchRestore { get; init; }
}

/// <summary>
/// Builds the live runtime from a decoded <see cref="Profile"/> (a <see cref="LoadedProfile"/>) and
/// constructs empty profiles. Enforces the guarantee that an AutoScene is always present — a profile
/// without one (a new profile) gets the embedded AutoScene plus the default AutoSwitcher.
/// </summary>
public static class ProfileLoader
{
    /// <summary>Reserved keyboard-shortcut labels a loaded profile must not use.</summary>
    public static readonly HashSet<string> ReservedShortcuts = new() { "1", "2", "3", "4", "5", "6", "7", "8", "9", "A", "B", "C", "D" };

    /// <summary>Defaults the embedded AutoScene ships with.</summary>
    public const string AutoSceneName = "AutoScene";
    public const string AutoSwitcherName = "AutoSwitcher";

    public static StudioScene NewAutoScene(bool withDefaultSwitcher, out Overlay? switcher,
        AppSettings? settings = null)
    {
        // Stays null unless the default switcher is requested.
        switcher = null;
        var scene = StudioScene.Create(AutoSceneName);
        // "0" is outside ReservedShortcuts, so Load's clearing keeps it.
        scene.KeyboardShortcut = "0";
        scene.IsAutoScene = true;
        if (withDefaultSwitcher)
        {
            switcher = OverlayFactory.DefaultAutoSwitcher();
            scene.Overlays.Add(AutoSwitcherPlacement(switcher));
        }
        return scene;
    }

    /// <summary>
    /// The AutoScene's placement of a switcher preset: the whole canvas at layer 0, whatever the preset
    /// itself carries. One definition, so the construction-time and post-decode paths cannot drift apart.
    /// </summary>
    private static SceneOverlay AutoSwitcherPlacement(Overlay switcher) => new()
    {
        OverlayId = switcher.Id,
        Frame = OverlayFactory.CanvasFrame,
        IsVisible = true,
        ZIndex = 0,
        AutoSwitcherOverrides = (switcher.AutoSwitcherSettings ?? new AutoSwitcherOverlaySettings()).AsSceneOverrides(),
    };

    /// <summary>The overlay a placement refers to, or null when the profile does not hold it.</summary>
    private static Overlay? OverlayById(List<Overlay> overlays, SceneOverlay placement) =>
        overlays.FirstOrDefault(o => o.Id == placement.OverlayId);

    public static Profile CreateEmptyProfile(string name)
    {
        var autoScene = NewAutoScene(withDefaultSwitcher: true, out var switcher);
        // The switcher is non-null because the default switcher was requested; the profile holds
        // both the preset and its placement.
        return new Profile { Name = name, Scenes = { autoScene }, Overlays = { switcher! } };
    }

    /// <summary>
    /// Builds the runtime for a decoded profile and applies the profile's settings to
    /// <paramref name="settings"/>.
    /// </summary>
    public static LoadedProfile Load(Profile profile, AppSettings settings, bool isLaunchRestore = false)
    {
        // These are the profile's own lists: cleared shortcuts, an inserted AutoScene, an added
        // switcher and pruned pools all change the Profile itself and are saved with it.
        var scenes = profile.Scenes;
        var overlays = profile.Overlays;

        // --- Shortcuts: reserved labels are cleared on scenes and overlays ---
        foreach (var scene in scenes)
        {
            // The set uses the default ordinal comparer, so "a" is not reserved while "A" is.
            if (scene.KeyboardShortcut is { } s && ReservedShortcuts.Contains(s)) scene.KeyboardShortcut = null;
        }
        foreach (var ov in overlays)
        {
            if (ov.KeyboardShortcut is { } s && ReservedShortcuts.Contains(s)) ov.KeyboardShortcut = null;
        }

        // Unified presets: any "Auto" preset becomes the single "AutoSwitcher" preset.
        foreach (var ov in overlays.Where(o => o.Type == OverlayType.AutoSwitcher && o.Name == "Auto"))
            ov.Name = AutoSwitcherName;

        foreach (var ov in overlays) ov.ApplyLowerThirdSizeGenerationIfNeeded();

        if (!scenes.Any(s => s.IsAutoScene))
        {
            var autoScene = StudioScene.Create(AutoSceneName);
            autoScene.KeyboardShortcut = "0";
            autoScene.IsAutoScene = true;
            // Inserted first and without a switcher; the next step adds one.
            scenes.Insert(0, autoScene);
        }

        // When several scenes are marked as AutoScene, only the first receives the switcher
        // guarantee.
        var autoSceneRef = scenes.First(s => s.IsAutoScene);
        // A placement whose overlay the profile lacks does not count, nor does a switcher placed
        // only on another scene.
        if (!autoSceneRef.Overlays.Any(p => OverlayById(overlays, p)?.Type == OverlayType.AutoSwitcher))
        {
            var switcher = OverlayFactory.DefaultAutoSwitcher();
            overlays.Add(switcher);
            autoSceneRef.Overlays.Add(AutoSwitcherPlacement(switcher));
        }
        // Cannot fail after the block above; with several switcher placements the first one wins.
        var autoPlacement = autoSceneRef.Overlays.First(p => OverlayById(overlays, p)?.Type == OverlayType.AutoSwitcher);
        var autoSwitcher = OverlayById(overlays, autoPlacement)!;

        // --- Source Group cameras → the AutoSwitcher source pool, except cameras the user removed
        //     from the pool. ---
        var removed = settings.PoolRemovedCameraIds;
        var groupCameraIds = settings.SourceGroups.Keys.Where(id => !removed.Contains(id)).ToList();
        // Runs before reconciliation, so an added group camera survives only if the known set
        // below contains it.
        if (groupCameraIds.Count > 0)
        {
            // Append the group camera IDs not already present, preserving order.
            var switcherSettings = autoSwitcher.AutoSwitcherSettings ??= new AutoSwitcherOverlaySettings();
            // Example: pool [A, B] and group cameras [B, C] give [A, B, C].
            var existing = switcherSettings.SourcePool.ToHashSet();
            switcherSettings.SourcePool.AddRange(groupCameraIds.Where(id => !existing.Contains(id)));
        }

        // --- Reconcile pools, so a profile's pool can never name an unknown camera. ---
        // Known = the app's remembered cameras PLUS every source the profile's scenes reference
        // (scene sources and AutoScene source ids).
        var known = settings.RememberedCameraIds();
        // A camera placed in any scene counts as known even if the app no longer remembers it.
        known.UnionWith(scenes.SelectMany(s => s.Sources.Select(x => x.SourceId)));
        known.UnionWith(scenes.SelectMany(s => s.AutoSceneSourceIds));
        foreach (var ov in overlays.Where(o => o.Type == OverlayType.AutoSwitcher && o.AutoSwitcherSettings is not null))
            ov.AutoSwitcherSettings!.SourcePool.RemoveAll(id => !known.Contains(id));
        foreach (var scene in scenes)
        foreach (var placement in scene.Overlays)
        {
            // Placements without overrides or without a pool are left alone.
            if (placement.AutoSwitcherOverrides?.SourcePool is not { } pool) continue;
            pool.RemoveAll(id => !known.Contains(id));
        }

        // --- Active scene: the saved active scene when the profile still holds it, otherwise the
        //     AutoScene. ---
        var activeSceneId = settings.ActiveSceneId is { } saved && scenes.Any(s => s.Id == saved)
            ? saved
            : scenes.First(s => s.IsAutoScene).Id;

        // Runs after the active scene is chosen, so that choice reads the settings as they stood
        // before this profile's settings are applied.
        profile.Settings.ApplyTo(settings, isLaunchRestore);

        // --- Per-placement switcher config: placements without overrides take the switcher's settings ---
        foreach (var scene in scenes)
        foreach (var placement in scene.Overlays)
        {
            // Existing overrides, already pruned above, are kept; only placements without any take
            // the switcher's settings, which were pruned too.
            if (placement.AutoSwitcherOverrides is not null) continue;
            var overlay = OverlayById(overlays, placement);
            // Placements of other overlay types, or of overlays the profile lacks, stay without
            // overrides.
            if (overlay?.Type == OverlayType.AutoSwitcher && overlay.AutoSwitcherSettings is { } sw)
                placement.AutoSwitcherOverrides = sw.AsSceneOverrides();
        }

        // Keys that do not parse as a Guid are left out here but stay in profile.PtzConfigs and
        // are saved; two spellings of one Guid collapse, the later one winning.
        var ptz = new Dictionary<Guid, JsonElement>();
        foreach (var (key, value) in profile.PtzConfigs)
            if (Guid.TryParse(key, out var id)) ptz[id] = value;

        // ActionSchedule is never null here: a missing schedule becomes a new empty list that is
        // not attached to the profile.
        return new LoadedProfile
        {
            Profile = profile,
            Scenes = scenes,
            Overlays = overlays,
            ActiveSceneId = activeSceneId,
            AutoLevels = profile.AutoLevels,
            PtzConfigs = ptz,
            ActionSchedule = profile.ActionSchedule ?? new List<JsonElement>(),
            TeleprompterScript = profile.Settings.TeleprompterScript,
            IsLaunchRestore = isLaunchRestore,
        };
    }
}
