namespace PelvaLia.Media.Compositor;

/// <summary>
/// The canvas a program frame is rendered for. Landscape is the main composite; the others are
/// second passes rendered only while a sink is registered for them.
/// </summary>
public enum ProgramTarget
{
    Landscape,
    /// <summary>The vertical (9:16) programme.</summary>
    Portrait,
    /// <summary>The landscape programme without sports graphics.</summary>
    Clean,
    /// <summary>The landscape programme rendered at 4K.</summary>
    FourK,
}
