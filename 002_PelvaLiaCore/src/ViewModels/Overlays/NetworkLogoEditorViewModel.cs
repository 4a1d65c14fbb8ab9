using System;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>
/// The network logo overlay's settings editor: its media, what it does during commercial
/// breaks, whether it shows on every scene, and its opacity.
/// </summary>
public sealed class NetworkLogoEditorViewModel(Studio studio, Overlay overlay)
    : SettingsEditor<NetworkLogoSettings>(studio, overlay.NetworkLogoSettings ??= new NetworkLogoSettings())
{
    private readonly Overlay _overlay = overlay;

    /// <summary>The note on where the logo is drawn.</summary>
    public string Caption => L10n.Get("Drawn on top of everything on program — above the scorebug and the commercial break.");

    /// <summary>The note explaining what counts as a commercial break.</summary>
    public string CommercialCaption => L10n.Get("A commercial break is the Sports break screen or a sponsor's commercial, full screen or shrunk into its corner.");

    /// <summary>The logo's media; changing it clears the overlay's image and video.</summary>
    public string Media
    {
        get => Settings.Media;
        set
        {
            // Setting the same media returns early, so the overlay's image and video survive a
            // no-op set.
            if (value == Settings.Media)
            {
                return;
            }

            // These are the overlay's own fields, not the settings; they are cleared before the
            // new media is written.
            _overlay.ImagePath = null;
            _overlay.ImageBookmark = null;
            _overlay.VideoPath = null;
            _overlay.VideoBookmark = null;
            Write(s => s.Media = value, nameof(Media));
        }
    }

    /// <summary>What the logo does during commercial breaks.</summary>
    public string DuringCommercials
    {
        get => Settings.DuringCommercials;
        set => Write(s => s.DuringCommercials = value, nameof(DuringCommercials));
    }

    /// <summary>Whether one switch shows or hides the logo on every scene.</summary>
    public bool EveryScene
    {
        get => Settings.EveryScene;
        set
        {
            Write(s => s.EveryScene = value, nameof(EveryScene));
            // EveryCaption is worded from EveryScene, so it is raised after the write.
            OnPropertyChanged(nameof(EveryCaption));
        }
    }

    /// <summary>The note for <see cref="EveryScene"/>, worded for its current state.</summary>
    public string EveryCaption => L10n.Get(
        EveryScene
            ? "One switch shows or hides it on every scene, whether or not a scene places it."
            : "Shown only in the scenes that place it, each with its own switch.");

    /// <summary>The logo's opacity, kept between 0.1 and 1 and rounded to two places.</summary>
    public double Opacity
    {
        get => Settings.Opacity;
        // For example, 0.05 is stored as 0.1 and 0.456 as 0.46.
        set
        {
            Write(s => s.Opacity = Math.Round(Math.Clamp(value, 0.1, 1.0), 2), nameof(Opacity));
            OnPropertyChanged(nameof(OpacityText));
        }
    }

    /// <summary>The opacity as a percentage — "90%".</summary>
    public string OpacityText => $"{(int)Math.Round(Opacity * 100)}%";
}
