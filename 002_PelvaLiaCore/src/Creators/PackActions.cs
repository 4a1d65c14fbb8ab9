/*
 * Describes pack actions as data: each definition holds display text, symbol and colour, required
 * keys, an optional parameter kind and a toggle flag. Lookup delegates supply unlock checks and
 * lists of overlays, movements, sound pads and companions.
 */
namespace PelvaLia.Core.Creators;

/// <summary>
/// Closed set of parameter kinds, one nested record per kind; Choices and Text carry delegates
/// rather than fixed values.
/// </summary>
public abstract record PackActionParam
{
    public sealed record None : PackActionParam;
    public sealed record Choices(Func<IReadOnlyList<PackActionChoice>> Get) : PackActionParam;
    public sealed record Overlay(PackOverlayFilter Filter) : PackActionParam;
    public sealed record Movement : PackActionParam;
    public sealed record SoundPad : PackActionParam;
    public sealed record Companion : PackActionParam;
    public sealed record Text(string Default, string Prompt, Func<string, string> Label) : PackActionParam;
}

public sealed record PackActionDef(
    string Key, PackActionGroup Group, string Title, string Detail, string Symbol, string ColorHex,
    IReadOnlyList<string> Requires, PackActionParam? Param, bool IsToggle);

public sealed class PackActionLookups
{
    /// <summary>
    /// Every default reports modules unlocked or returns an empty list until replaced.
    /// </summary>
    public Func<string, bool> ModuleUnlocked { get; set; } = _ => true;
    public Func<IReadOnlyList<(Guid Id, string Name, Models.OverlayType Type)>> Overlays { get; set; } = () => Array.Empty<(Guid, string, Models.OverlayType)>();
    public Func<IReadOnlyList<(string Id, string Name)>> Movements { get; set; } = () => Array.Empty<(string, string)>();
    public Func<IReadOnlyList<(string File, string? Name, bool Added)>> SoundPads { get; set; } = () => Array.Empty<(string, string?, bool)>();
    public Func<IReadOnlyList<(Guid Id, string Name)>> Companions { get; set; } = () => Array.Empty<(Guid, string)>();
}
