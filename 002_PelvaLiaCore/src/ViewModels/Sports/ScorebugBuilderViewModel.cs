using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>Building scorebug designs.</summary>
public sealed class ScorebugBuilderViewModel
{
    private readonly Studio _studio;

    public ScorebugBuilderViewModel(Studio studio)
    {
        _studio = studio;
        // Opens on the program's design, else the first design, else nothing.
        SelectedId = Settings.CustomDesignID ?? Settings.CustomDesigns.FirstOrDefault()?.Id;
        PreviewSport = Settings.Sport;
    }

    private SportsScoreboardSettings Settings => _studio.SportsScoreboardSettings;
    public IReadOnlyList<ScorebugDesign> Designs => Settings.CustomDesigns;

    public Guid? SelectedId { get; set; }
    public SportKind PreviewSport { get; set; }

    /// <summary>
    /// Null when SelectedId names no existing design.
    /// </summary>
    public ScorebugDesign? Selected => Designs.FirstOrDefault(d => d.Id == SelectedId);

    /// <summary>The row title: the design's name, or "Untitled" so a row is never blank.</summary>
    public static string Title(ScorebugDesign d) => d.Name.Length > 0 ? d.Name : L10n.Get("Untitled");

    public bool IsInUse(ScorebugDesign d) => Settings.CustomDesignID is { } cid && cid == d.Id;

    /// <summary>Apply a change, drop a program design that no longer exists, and tell the program; every change here goes through this one seam.</summary>
    private void Save(Action change)
    {
        change();
        // After a delete, a program id left pointing at a removed design is cleared.
        if (Settings.CustomDesignID is { } current && Settings.CustomDesigns.All(d => d.Id != current))
            Settings.CustomDesignID = null;
        // Runs even when the change did nothing, e.g. with no selection.
        _studio.SportsSettingsChanged();
    }

    /// <summary>Change the selected design.</summary>
    public void Change(Action<ScorebugDesign> edit) => Save(() => { if (Selected is { } d) edit(d); });

    /// <summary>A fresh design starts as a bar.</summary>
    public void AddNew() => Add(new ScorebugDesign(L10n.Get("My Scorebug"), ScorebugLayout.Bar));

    /// <summary>A new design drawing the same as a chosen one, saved for editing.</summary>
    public void AddFrom(ScorebugStyle style)
    {
        var design = ScorebugDesign.BuiltIn(style);
        // A fresh Id makes the saved design its own, separate from the style it started from.
        design.Id = Guid.NewGuid();
        design.Name = L10n.Get("My %@", ScorebugEnumInfo.DisplayName(style));
        Add(design);
    }

    /// <summary>"Start from %@": what a starting-from menu item is labelled.</summary>
    public static string StartFromTitle(ScorebugStyle style) => L10n.Get("Start from %@", ScorebugEnumInfo.DisplayName(style));

    private void Add(ScorebugDesign design)
    {
        Save(() =>
        {
            Settings.CustomDesigns.Add(design);
            // The added design becomes the selection.
            SelectedId = design.Id;
        });
    }

    public void Duplicate()
    {
        if (Selected is not { } d)
            return;
        var copy = Clone(d);
        // Without a new Id the copy would share the original's Id, and Selected and IsInUse would
        // find the original.
        copy.Id = Guid.NewGuid();
        // "Home" duplicates as "Home Copy".
        copy.Name = L10n.Get("%@ Copy", d.Name);
        Add(copy);
    }

    private static ScorebugDesign Clone(ScorebugDesign d) => PelvaLia.Core.Sports.ScorebugDesignCopy.Of(d);

    public void Delete()
    {
        Save(() =>
        {
            if (Selected is not { } d)
                return;
            Settings.CustomDesigns.Remove(d);
            // Selection moves to the first remaining design, or null when none are left.
            SelectedId = Settings.CustomDesigns.FirstOrDefault()?.Id;
        });
    }

    public void UseOnProgram()
    {
        Save(() =>
        {
            if (Selected is { } d)
                Settings.CustomDesignID = d.Id;
        });
    }

    /// <summary>The builder's preview frame: every part drawn, with a score, a clock, periods, a shot clock and a board name.</summary>
    public ScorebugSnapshot Sample(ScorebugDesign design)
    {
        var def = SportKindInfo.Definition(PreviewSport);
        return new ScorebugSnapshot(design, ScorebugCorner.TopLeft, null, 0.34, def.Sides,
            Settings.FirstShortName, Settings.SecondShortName, Settings.FirstColorHex, Settings.SecondColorHex,
            def.HasTouchLamps ? 11 : 21, def.HasTouchLamps ? 9 : 17, 0, 0,
            def.Clock == SportClock.None || !def.HasPeriods ? null : def.PeriodName + " 2",
            def.Clock == SportClock.None ? null : "4:37",
            def.HasShotClock ? "14" : null,
            def.HasDownAndDistance ? L10n.Get("3rd & 7") : null, def.HasTouchLamps, true, false,
            def.HasCards ? (1, 0) : (0, 0), (0, 0));
    }
}
