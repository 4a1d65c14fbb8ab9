using System;
using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.Ptz;

// Schema-neutral per-brand UI description. Actions are delegates owned by the
// brand and are separate from the descriptive shape.

/// <summary>
/// Base of the polymorphic control item.
/// </summary>
public abstract record BrandControl(string Id, string Label)
{
    /// <summary>
    /// Defaults to true, so a brand sets it only to hide a control.
    /// </summary>
    public bool Visible { get; init; } = true;
}

/// <summary>A momentary or fire-a-command action.</summary>
public sealed record BrandButton(string Id, string Label, string Glyph, Action Invoke) : BrandControl(Id, Label)
{
    public bool Enabled { get; init; } = true;
    public BrandConfirmation? Confirm { get; init; }
}

public sealed record BrandToggle(string Id, string Label, bool IsOn, Action<bool> Set) : BrandControl(Id, Label)
{
    public bool Enabled { get; init; } = true;
}

/// <summary>
/// Not a BrandControl; it exists only as an entry in a picker's Options.
/// </summary>
public sealed record BrandChoice(string Id, string Label);

public sealed record BrandPicker(string Id, string Label, IReadOnlyList<BrandChoice> Options,
    string? Selected, Action<string> Set) : BrandControl(Id, Label)
{
    /// <summary>
    /// Defaults to an em dash; an init may replace it, including with null.
    /// </summary>
    public string? Unknown { get; init; } = "\u2014"; // em dash
}

public sealed record BrandSlider(string Id, string Label, double Min, double Max, double Step,
    double Value, string? ValueText, Action<double> Set) : BrandControl(Id, Label);
