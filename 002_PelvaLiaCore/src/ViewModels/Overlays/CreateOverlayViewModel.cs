using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.ViewModels.Shell;
using System;
using System.Collections.Generic;
using System.Linq;

using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>One selectable overlay type; a row may be disabled with an explanation.</summary>
public sealed record CreateTypeRow(
    OverlayType Type, string Name, string Description, string Glyph, bool IsEnabled, string? DisabledHelp);

/// <summary>Result of a create: the overlay now in the studio, plus whether an existing overlay
/// was placed instead of a new one being made.</summary>
public sealed record CreateOverlayResult(Overlay Overlay, bool PlacedExisting);

/// <summary>"+ New" chooser: an explicit type list, a Name field with a per-type suggestion, and
/// an editor that opens preempting once the overlay is created.
/// Platform shells bind <see cref="SelectedType"/>/<see cref="Name"/> and call
/// <see cref="Create"/>/<see cref="Cancel"/>.</summary>
public sealed partial class CreateOverlayViewModel : ObservableObject
{
    private readonly PelvaLia.Core.ViewModels.Shell.ShellViewModel _shell;
    /// <summary>
    /// Read on every access of Types, so a package unlocked while the chooser is open takes effect
    /// at once.
    /// </summary>
    private readonly Func<bool> _presenterUnlocked;

    [ObservableProperty]
    private OverlayType _selectedType;

    [ObservableProperty]
    private string _name = "";

    /// <summary>
    /// With two AutoSwitchers placed in the active scene, that row is disabled and CanCreate is
    /// false while it is selected.
    /// </summary>
    public const int MaxAutoSwitchersPerScene = 2;

    /// <param name="presenterUnlocked">Whether the presenter package is unlocked. Defaults to the
    /// shell's module check.</param>
    public CreateOverlayViewModel(PelvaLia.Core.ViewModels.Shell.ShellViewModel shell, Func<bool>? presenterUnlocked = null)
    {
        _shell = shell;
        _presenterUnlocked = presenterUnlocked ?? (() => shell.ModuleUnlocked("snappresenter"));
        // This reads Types, which needs _shell and _presenterUnlocked, so both must be assigned
        // first. If no row is enabled, Image is selected.
        _selectedType = Types.FirstOrDefault(t => t.IsEnabled)?.Type ?? OverlayType.Image;
    }

    private Studio Studio => _shell.Studio;

    // ──────────────────────────────────────────────────────────────────
    // Presentation
    // ──────────────────────────────────────────────────────────────────

    public string Title => L10n.Get("Create New Overlay");
    public string TypeSectionLabel => L10n.Get("OVERLAY TYPE");
    public string NameSectionLabel => L10n.Get("NAME");
    public string NamePlaceholder => L10n.Get("Overlay name");

    /// <summary>Every overlay type in enum order. Scripture and Dynamic Media are listed only while
    /// their packages are unlocked; AutoSwitcher is disabled once the active scene holds
    /// <see cref="MaxAutoSwitchersPerScene"/> of them.</summary>
    public IReadOnlyList<CreateTypeRow> Types => Enum.GetValues<OverlayType>()
        .Where(t => t != OverlayType.Scripture || _shell.ModuleUnlocked("ministry"))
        .Where(t => t != OverlayType.DynamicMedia || _presenterUnlocked())
        .Select(t =>
        {
            // The limit counts placements in the active scene, not overlays in the studio, and a
            // third placement is what it blocks.
            bool autoLimit = t == OverlayType.AutoSwitcher && AutoSwitchersInActiveScene >= MaxAutoSwitchersPerScene;
            return new CreateTypeRow(t, OverlayPresentation.TypeName(t), OverlayPresentation.Description(t),
                OverlayPresentation.Icon(t), !autoLimit,
                autoLimit ? L10n.Get("AutoSwitcher limit reached for this scene") : null);
        })
        .ToList();

    private int AutoSwitchersInActiveScene
    {
        get
        {
            StudioScene? scene = Studio.ActiveScene;
            // With no active scene the count is zero, so the row is never disabled. Placements
            // whose id no longer resolves are not counted.
            return scene is null
                ? 0
                : scene.Overlays.Count(p => Studio.OverlayById(p.OverlayId)?.Type == OverlayType.AutoSwitcher);
        }
    }

    /// <summary>The name used when the Name field is left blank — per type, numbered on collision.</summary>
    public string SuggestedName => OverlayPresentation.SuggestedName(SelectedType, Studio.Overlays);

    /// <summary>What <see cref="Create"/> will actually use: the typed name, trimmed, else the
    /// suggestion.</summary>
    public string EffectiveName =>
        !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : SuggestedName;

    /// <summary>
    /// SuggestedName and CanCreate are computed from SelectedType and raise no change notice of
    /// their own, so bound views are told here.
    /// </summary>
    partial void OnSelectedTypeChanged(OverlayType value)
    {
        OnPropertyChanged(nameof(SuggestedName));
        OnPropertyChanged(nameof(CanCreate));
    }

    // ──────────────────────────────────────────────────────────────────
    // Commands
    // ──────────────────────────────────────────────────────────────────

    /// <summary>Creates an overlay of the given type with the factory's defaults; unhandled types
    /// get a Dynamic Media overlay. The given name always wins.</summary>
    public static Overlay Make(OverlayType type, string name)
    {
        // LiveCaptions is made without a name, and Image and Video get a default second argument;
        // the assignment below still applies the given name to every type.
        Overlay made = type switch
        {
            OverlayType.LowerThird => OverlayFactory.LowerThird(name),
            OverlayType.Scripture => OverlayFactory.Scripture(name),
            OverlayType.Image => OverlayFactory.Image(name, default),
            OverlayType.Video => OverlayFactory.Video(name, default),
            OverlayType.NdiGraphics => OverlayFactory.NdiGraphics(name),
            OverlayType.WindowCapture => OverlayFactory.WindowCapture(name),
            OverlayType.AutoSwitcher => OverlayFactory.AutoSwitcher(name),
            OverlayType.LiveCaptions => OverlayFactory.LiveCaptions(),
            OverlayType.Countdown => OverlayFactory.ClockTimer(name),
            OverlayType.Slate => OverlayFactory.Slate(name),
            OverlayType.NetworkLogo => OverlayFactory.NetworkLogo(name),
            OverlayType.Ticker => OverlayFactory.Ticker(name),
            OverlayType.RollingCredits => OverlayFactory.RollingCredits(name),
            _ => OverlayFactory.DynamicMedia(name),
        };
        made.Name = name;   // the given name wins over the factory's
        return made;
    }

    /// <summary>Adds a new overlay to the studio and opens its editor preempting. Scripture reuses
    /// the existing Scripture overlay when there is one instead of creating another.</summary>
    public CreateOverlayResult? Create()
    {
        // Checked again because a pack or the scene's AutoSwitcher count can change after the
        // chooser opened; on failure nothing is added and no editor opens.
        if (!CanCreate) { return null; }
        CreateOverlayResult result;
        // When a Scripture overlay already exists, the typed name is ignored and the editor opens
        // on the existing overlay's id.
        if (SelectedType == OverlayType.Scripture
            && Studio.Overlays.FirstOrDefault(o => o.Type == OverlayType.Scripture) is { } existing)
        {
            ScriptureOverlays.PlaceExisting(Studio, false);
            result = new CreateOverlayResult(existing, PlacedExisting: true);
        }
        else
        {
            Overlay o = Make(SelectedType, EffectiveName);
            Studio.AddOverlay(o);
            // Keyed on the made overlay's type rather than SelectedType.
            if (o.Type == OverlayType.DynamicMedia) { DynamicMediaOverlays.EnsurePersistentReady(Studio); }
            result = new CreateOverlayResult(o, PlacedExisting: false);
        }
        // Both paths open the editor, each with the overlay recorded in the result.
        _shell.Tray.PresentPreempting(TraySurface.OverlayEditor(result.Overlay.Id));
        return result;
    }

    /// <summary>Dismisses the chooser without creating.</summary>
    public void Cancel() => _shell.Tray.Dismiss();

    /// <summary>True when the selected type is listed and enabled.</summary>
    public bool CanCreate => Types.FirstOrDefault(t => t.Type == SelectedType)?.IsEnabled == true;
}
