namespace PelvaLia.Core.Overlays;

/// <summary>How a clock or timer reading is tinted.</summary>
public enum ClockTimerColor
{
    Normal,
    /// <summary>Inside the warning window before zero.</summary>
    Urgent,
    /// <summary>Past zero.</summary>
    Overtime,
}

/// <summary>What happens when rolling credits finish.</summary>
public enum CreditsAfter
{
    Stay,
    FadeToBlack,
    GoToScene,
}

/// <summary>How an image fills its box: stretched, letterboxed whole, or cropped to cover.</summary>
public enum ImageFit
{
    Fill,
    Contain,
    Cover,
}

/// <summary>Horizontal text alignment in the reading direction.</summary>
public enum TextAlign
{
    Leading,
    Center,
    Trailing,
}

/// <summary>A request the overlay engine raises for the studio to carry out.</summary>
public abstract record OverlayAction
{
    private OverlayAction() { }

    /// <summary>Shows or hides one overlay placement of the active scene.</summary>
    public sealed record SetPlacementVisible(Guid PlacementId, bool Visible) : OverlayAction;

    public sealed record ActivateScene(Guid SceneId) : OverlayAction;

    public sealed record FadeToBlack() : OverlayAction;
}

/// <summary>How a ticker band shares the canvas with the picture: over it, or with the picture squeezed aside.</summary>
public enum TickerPicture
{
    Overlay,
    /// <summary>The picture shrinks by the band's share and is centred.</summary>
    SqueezeFit,
    /// <summary>The picture keeps its full width and loses the band's height.</summary>
    SqueezeStretch,
}
