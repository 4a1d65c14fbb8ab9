namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>What activating a palette result does.</summary>
public enum PaletteResultKind
{
    // A shell command.
    Command,
    // A source to switch to on Live.
    Source,
    // A missing-camera review row.
    StalePoolReview,
    // A settings pane to open at its target.
    Setting,
    // A scene to activate.
    Scene,
    // A camera to put on air.
    Camera,
    // An overlay to toggle.
    Overlay,
    // A palette action to run.
    Action
}

// One palette result: the title and subtitle the surfaces draw, and the target identifier the driver maps to
// an action.
public sealed record PaletteResult(PaletteResultKind Kind, string Title, string Subtitle, string Target);
