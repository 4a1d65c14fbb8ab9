namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>What activating a palette result does.</summary>
public enum PaletteResultKind
{
    // A shell command.
    Command,
    // A source to switch to on Live.
    Source,
    // A missing-camera review row.
    StalePoolReview
}

// One palette result: the title and subtitle the surfaces draw, and the target identifier the driver maps to
// an action.
public sealed record PaletteResult(PaletteResultKind Kind, string Title, string Subtitle, string Target);
