using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>The working copy behind one camera's Look controls. Every edit is written back to
/// the camera's entry in the studio settings.</summary>
public sealed class CameraPictureViewModel
{
    private readonly Studio _studio;

    /// <summary>Module key checked to unlock per-camera color correction.</summary>
    public const string ModuleId = "colorCorrection";

    public CameraPictureViewModel(
        Studio studio,
        Guid cameraId,
        Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        CameraId = cameraId;
        // Without an unlock callback the module counts as unlocked; only a callback returning
        // false locks it.
        IsUnlocked = moduleUnlocked?.Invoke(ModuleId) ?? true;

        // Start from the camera's own effects; a companion source that has none yet
        // inherits the look of its entry in the active scene.
        Effects = studio.Settings.SourceVisualEffects.TryGetValue(cameraId, out VisualEffects? saved)
            ? saved.Clone()
            : studio.CompanionSourceIds?.Invoke().Contains(cameraId) == true
                ? studio.ActiveScene?.Sources.FirstOrDefault(s => s.SourceId == cameraId)?.VisualEffects.Clone()
                  ?? new VisualEffects()
                : new VisualEffects();
    }

    public Guid CameraId { get; }

    /// <summary>
    /// The same instance for the view model's lifetime; edits change its contents and never replace
    /// it.
    /// </summary>
    public VisualEffects Effects { get; }

    /// <summary>True when per-camera color correction is unlocked (Movie Pack). Read-only.</summary>
    public bool IsUnlocked { get; }

    public static string LockedText => L10n.Get("Per-camera color correction is part of the Movie Pack.");

    public static string LookTitle => L10n.Get("Look");

    public static string LookSubtitle => L10n.Get("Color, exposure and image adjustments");

    public event Action? Changed;

    /// <summary>Applies a change to the effects bag and persists it as one settled edit.</summary>
    public void Edit(Action<VisualEffects> change)
    {
        // If change throws, Save is skipped, yet whatever it already applied stays in Effects.
        change(Effects);
        Save();
    }

    /// <summary>Persists the camera's effects; inactive ones are dropped so an all-off bag
    /// removes the stored entry instead of lingering as a no-op.</summary>
    public void Save()
    {
        Dictionary<Guid, VisualEffects> sourceEffects = _studio.Settings.SourceVisualEffects;
        if (Effects.HasActiveEffects)
        {
            // A clone is stored so later edits to the working copy reach settings only through the
            // next Save.
            sourceEffects[CameraId] = Effects.Clone();
        }
        else
        {
            sourceEffects.Remove(CameraId);
        }

        // The settings dictionary is modified in place, then announced before Changed fires.
        _studio.SettingsChanged();
        Changed?.Invoke();
    }
}
