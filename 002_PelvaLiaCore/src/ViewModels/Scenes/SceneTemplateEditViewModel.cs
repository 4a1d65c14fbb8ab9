using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Scenes.Templates;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// The per-scene template editor — the title, subtitle and panel title, the look, and one shape for each camera
/// in the scene.
/// </summary>
public sealed class SceneTemplateEditViewModel
{
    private readonly Studio _studio;
    private readonly SceneTemplateInstaller _installer;
    private readonly System.Guid _sceneId;

    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string PanelTitle { get; set; } = "";

    public SceneTemplateEditViewModel(Studio studio, SceneTemplateInstaller installer, System.Guid sceneId)
    {
        _studio = studio;
        _installer = installer;
        _sceneId = sceneId;
        // Seeds the editable words from the scene; without template info they stay empty.
        Reset();
    }

    /// <summary>
    /// Looked up on every read, so it follows the scene's current state and is null when SceneById
    /// finds nothing.
    /// </summary>
    private Models.SceneTemplateInfo? Info => _studio.SceneById(_sceneId)?.TemplateInfo;

    /// <summary>The scene's effective template, or null when the scene has no template info.</summary>
    public SceneTemplate? Template => Info is { } i ? SceneTemplateInstaller.EffectiveTemplate(i) : null;

    public string CardTitle => L10n.Get("Template");
    public string CardSubtitle => L10n.Get("Change this scene's words and the shape of each camera");

    public bool HasSubtitle => Template?.Spec.SubtitleRect != null;
    public bool HasPanel => Template?.Spec.PanelRect != null;

    // ----- Apply / reset --------------------------------------------------------------------

    public bool IsDirty => Info is { } i
        && (i.Title != Title || i.Subtitle != Subtitle || i.PanelTitle != PanelTitle);

    /// <summary>
    /// With no template info IsDirty is false, so ApplyAsync does nothing.
    /// </summary>
    public bool CanApply => IsDirty;

    /// <summary>The scene's own look, or <c>null</c> when it is left as the template drew it.</summary>
    public string? LookId => Info?.LookId;

    public void Reset()
    {
        // Leaves any edits as they are when the scene or its template info is missing.
        if (Info is not { } i) return;
        Title = i.Title;
        Subtitle = i.Subtitle;
        PanelTitle = i.PanelTitle;
    }

    /// <summary>Hands the edited words to the installer when they differ from the scene's.</summary>
    public Task ApplyAsync() => CanApply ? _installer.UpdateTextAsync(_sceneId, Title, Subtitle, PanelTitle) : Task.CompletedTask;

    // ----- Slots ----------------------------------------------------------------------------

    public int SlotCount => Info?.SlotShapes.Count ?? 0;
    /// <summary>
    /// Slots are zero-based; slot 0 is shown as "Camera 1 Shape".
    /// </summary>
    public string SlotLabel(int slot) => L10n.Get("Camera %lld Shape", slot + 1);

    /// <summary>Whether a camera actually fills the slot.</summary>
    public bool SlotHasCamera(int slot) => Info is { } i && slot < i.SlotLayerIds.Count && i.SlotLayerIds[slot].HasValue;
    public string EmptySlotText => L10n.Get("No camera in this spot — add one in the Scene Builder.");

    /// <summary>
    /// Requires template info and a slot below SlotCount; otherwise this throws.
    /// </summary>
    public CameraShape ShapeOf(int slot) => Info!.SlotShapes[slot];

    /// <summary>Changes the camera shape of one slot.</summary>
    public Task SetShapeAsync(int slot, CameraShape shape) => _installer.SetSlotShapeAsync(_sceneId, slot, shape);

    /// <summary>Puts a theme look behind the scene's words and cameras, or takes it off.</summary>
    public Task SetLookAsync(string? lookId) => _installer.SetLookAsync(_sceneId, string.IsNullOrEmpty(lookId) ? null : lookId);
}
