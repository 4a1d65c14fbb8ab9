using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.ViewModels.Cinematic;

/// <summary>One control on a card, bound to a single doc key.</summary>
public sealed record CinematicControl(
    CinematicControlKind Kind, string Title, string Path, double Min = 0, double Max = 1, double Step = 0.01,
    double DefaultNum = 0, CinematicFormat Format = CinematicFormat.Percent,
    System.Collections.Generic.IReadOnlyList<CinematicChoice>? Choices = null,
    System.Collections.Generic.IReadOnlyList<CinematicPreset>? Presets = null, string? Placeholder = null, CinematicStore? Store = null,
    bool DefaultBool = false, object? DefaultRaw = null)
{
    public double Default => DefaultNum;
    public string? Prompt => Placeholder;
    public bool BoolDefault => DefaultBool;
    public object? ChoiceDefault => DefaultRaw;

    /// <summary>The percent / multiplier / seconds / degrees the number reads as.</summary>
    public string Text(double v) => Format switch
    {
        CinematicFormat.Times => $"{v:0.00}×",
        CinematicFormat.Seconds => $"{v:0.0} s",
        CinematicFormat.Degrees => $"{Math.Round(v):0}°",
        CinematicFormat.HueDegrees => $"{Math.Round(v * 360):0}°",
        _ => $"{Math.Round(v * 100):0}%"
    };
}

/// <summary>One floating card — a float-over, a lens, a film treatment.</summary>
public sealed record CinematicCard(string Id, CinematicSection Section, string Title, string Subtitle, string Caption, string? OnPath, System.Collections.Generic.IReadOnlyList<CinematicControl> Controls, CinematicStore Store = CinematicStore.Look, string ToggleTitle = "On Air", CinematicTrigger Trigger = CinematicTrigger.None, string FireTitle = "Fire", string RunningTitle = "Release", string Glyph = "\uE714")
{
    /// <summary>The catalog's form: the intent is the caption, the badge the toggle title, and a card with no on-path is driven by its trigger alone.</summary>
    public CinematicCard(string id, CinematicSection section, string title, string subtitle, string intent,
        System.Collections.Generic.IReadOnlyList<CinematicControl> controls, CinematicStore store = CinematicStore.Look,
        string badge = "On Air", string? isOnPath = null, CinematicTrigger trigger = CinematicTrigger.None,
        string actionLabel = "Fire", string releaseLabel = "Release", string glyph = "\uE714")
        : this(id, section, title, subtitle, intent, isOnPath, controls, store, badge, trigger, actionLabel, releaseLabel, glyph) { }

    /// <summary>The settings level the card is filed under, derived from its section.</summary>
    public Settings.ControlLevel Level => Section switch
    {
        CinematicSection.Basic => Settings.ControlLevel.Basic,
        CinematicSection.More or CinematicSection.Advanced => Settings.ControlLevel.More,
        _ => Settings.ControlLevel.Full
    };
}
