using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>A video options section: header + optional intro, collapsible.</summary>
public sealed class VideoSection
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string? Intro { get; init; }
    /// <summary>
    /// Holds rows of mixed types, hence object.
    /// </summary>
    public List<object> Items { get; } = new();
    /// <summary>The pack that gates this section; the section is locked when set.</summary>
    public string? LockedPack { get; init; }
    /// <summary>
    /// True whenever a pack is named; pack ownership is not checked here.
    /// </summary>
    public bool Locked => LockedPack != null;
}
