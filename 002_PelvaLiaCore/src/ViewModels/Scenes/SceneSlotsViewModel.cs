using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>One row in the scenes column.</summary>
/// <param name="Number">The slot, 1-based.</param>
/// <param name="Label">The shortcut if there is one, otherwise the scene's initial.</param>
/// <param name="SceneId">Null for the trailing "+" row.</param>
/// <param name="IsActive">On Program.</param>
/// <param name="IsSelected">Open in the inspector.</param>
public sealed record SceneSlot(
    int Number, string Label, Guid? SceneId, bool IsActive, bool IsSelected)
{
    /// <summary>Whether this is the trailing create row.</summary>
    public bool IsEmpty => SceneId == null;
}

/// <summary>
/// The scenes column — a numbered list of scenes. Each row's label is its shortcut, or
/// the scene's initial when it has none.
/// </summary>
public sealed class SceneSlotsViewModel : ObservableObject, IDisposable
{
    /// <summary>The digits-then-A-Z pool auto-assigned shortcuts are taken from, in order, less the keys a profile load clears.</summary>
    public static readonly string[] ShortcutPool =
        "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => c.ToString()).Where(k => !Profiles.ProfileLoader.ReservedShortcuts.Contains(k)).ToArray();

    /// <summary>The most slots the column holds — the trailing "+" row counts as one.</summary>
    public const int MaxSlots = 26;

    private readonly Studio _studio;

    public SceneSlotsViewModel(Studio studio)
    {
        _studio = studio;
        // Both handlers must be removed by Dispose, or the studio's events keep this view model
        // alive.
        _studio.Scenes.CollectionChanged += OnChanged;
        _studio.PropertyChanged += OnStudioChanged;
    }

    /// <summary>
    /// Slot numbers come from list position, so any add, remove or move rebuilds every row.
    /// </summary>
    private void OnChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(Slots));

    private void OnStudioChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Program and inspector changes affect the rows; other studio properties are ignored.
        if (e.PropertyName is nameof(Studio.ActiveSceneId) or nameof(Studio.SelectedSceneId))
        {
            OnPropertyChanged(nameof(Slots));
        }
    }

    /// <summary>Every slot, the trailing "+" included.</summary>
    public IReadOnlyList<SceneSlot> Slots
    {
        get
        {
            var slots = new List<SceneSlot>();
            var number = 1;
            // Scenes past the 26th get no row.
            foreach (var scene in _studio.Scenes.Take(MaxSlots))
            {
                slots.Add(new SceneSlot(number++, LabelFor(scene),
                    scene.Id, scene.Id == _studio.ActiveSceneId,
                    scene.Id == _studio.SelectedSceneId));
            }

            // The "+" row appears only while fewer than 26 scenes exist. For example, 25 scenes
            // give rows 1–25 plus "+" as 26, while 26 scenes give no "+".
            if (slots.Count < MaxSlots)
            {
                slots.Add(new SceneSlot(number, "+", null, false, false));
            }

            return slots;
        }
    }

    /// <summary>
    /// An empty name labels as "?". A shortcut shows as stored, without upper-casing.
    /// </summary>
    private static string LabelFor(Models.StudioScene s) =>
        !string.IsNullOrEmpty(s.KeyboardShortcut)
            ? s.KeyboardShortcut!
            : (s.Name.Length > 0 ? s.Name[..1].ToUpperInvariant() : "?");

    /// <summary>How many slots fit in a window of this height, the + row included.</summary>
    public static int VisibleCount(double windowHeight, bool condensed = false)
    {
        // Condensed mode ignores the height.
        if (condensed)
        {
            return 2;
        }

        // For example, 850 gives 10, 900 gives 12, and anything under 800 gives 8.
        return windowHeight >= 900 ? 12 : windowHeight >= 800 ? 10 : 8;
    }

    /// <summary>The next unassigned key, digits first. Null when every key is taken.</summary>
    public string? NextFreeShortcut() =>
        ShortcutPool.FirstOrDefault(k =>
            !_studio.Scenes.Any(s => string.Equals(s.KeyboardShortcut,
                k, StringComparison.OrdinalIgnoreCase)) &&
            !_studio.Overlays.Any(o => string.Equals(o.KeyboardShortcut,
                k, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Adds a scene, gives it the next free shortcut and selects it.</summary>
    public Models.StudioScene CreateScene()
    {
        // The name counts scenes, so with three the new one is "Scene 4", whatever the existing
        // ones are called.
        var scene = _studio.AddScene($"Scene {_studio.Scenes.Count + 1}");
        // This is null when all pool keys are taken by scenes or overlays, leaving the new
        // scene without a key.
        scene.KeyboardShortcut = NextFreeShortcut();
        _studio.SelectedSceneId = scene.Id;
        _studio.TriggerAutosave();
        return scene;
    }

    public void Dispose()
    {
        _studio.Scenes.CollectionChanged -= OnChanged;
        _studio.PropertyChanged -= OnStudioChanged;
    }
}
