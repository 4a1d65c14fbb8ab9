namespace PelvaLia.Core.Creators;

/// <summary>Renders a written clip into its speed-ramped version: source file in, ramped file
/// out, following <paramref name="profile"/> at <paramref name="fps"/>.</summary>
public delegate Task SpeedRampRender(string source, string destination, SpeedRampProfile profile, double fps, CancellationToken ct);
