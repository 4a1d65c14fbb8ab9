using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>The main window's "Score Ticker" card: a crawl that lives as an overlay.
/// Which crawl is selected is this machine's, in the preferences.</summary>
public sealed class SportsTickerViewModel
{
    /// <summary>
    /// Holds the chosen overlay's Guid as text, per machine. A value that does not parse, or that
    /// names no current ticker, falls back to the first ticker.
    /// </summary>
    public const string SelectedKey = "sports.ticker.overlayId";

    /// <summary>How fast the crawl moves, in points per second.</summary>
    public static readonly (double Min, double Max) SpeedRange = (20, 600);

    private readonly Studio _studio;
    private readonly Func<string, bool> _unlocked;

    public SportsTickerViewModel(Studio studio, Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // With no predicate given, unlock state is resolved through PackCatalog against this
        // studio's modules.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
    }

    /// <summary>
    /// Only tickers that have settings are listed, so T is null only when no ticker exists. A new
    /// list is built on every read.
    /// </summary>
    public IReadOnlyList<Overlay> Tickers =>
        _studio.Overlays.Where(o => o.Type == OverlayType.Ticker && o.TickerSettings is not null).ToList();
    public bool HasTicker => Tickers.Count > 0;

    /// <summary>The ticker being edited: the one this machine chose, else the first.</summary>
    public Overlay? Selected
    {
        get
        {
            // A stale id, such as one for a deleted overlay, is not cleared from the preferences.
            // It is only passed over.
            if (Guid.TryParse(_studio.Preferences.GetString(SelectedKey), out var id) &&
                Tickers.FirstOrDefault(o => o.Id == id) is { } chosen) return chosen;
            return Tickers.FirstOrDefault();
        }
    }

    public Guid? OverlayId => Selected?.Id;

    public void Select(Guid id) => _studio.Preferences.SetString(SelectedKey, id.ToString());

    // --- The overlay: putting it on the air ---------------------------------

    public string CreateButton => L10n.Get("Create Score Ticker");

    public Overlay Create()
    {
        var overlay = OverlayFactory.Ticker(L10n.Get("Score Ticker"));
        // The factory is relied on to give a ticker overlay its settings.
        var settings = overlay.TickerSettings!;
        // A fresh crawl carries the scoreboard's own line, as broadcast graphics do.
        settings.Items = new List<TickerLine>();
        settings.IncludeScore = true;
        settings.IncludeSponsors = true;
        settings.ShowLabel = true;
        settings.LabelText = L10n.Get("SCORE");
        _studio.Overlays.Add(overlay);
        // The new overlay is selected before Changed fires, so listeners already see it as the
        // selected ticker.
        Select(overlay.Id);
        _studio.Changed();
        return overlay;
    }

    private TickerSettings? T => Selected?.TickerSettings;

    /// <summary>True while the selected ticker is in the program.</summary>
    public bool IsOnProgram => Selected?.IsVisible ?? false;

    public string ShowButton => L10n.Get(IsOnProgram ? "Take Off Program" : "Show on Program");

    public string ShowHelp => L10n.Get(
        IsOnProgram ? "Slide the ticker off program" : "Slide the ticker onto program");

    public string Summary => !HasTicker ? L10n.Get("No ticker yet")
        : L10n.Get(IsOnProgram ? "On program" : "Off program");

    public void ToggleOnProgram()
    {
        if (Selected is { } overlay) _studio.ToggleOverlayInActiveScene(overlay);
    }

    private void Edit(Action<TickerSettings> change)
    {
        // With no ticker selected, the edit is dropped and Changed is not raised.
        if (T is { } settings) { change(settings); _studio.Changed(); }
    }

    public bool IncludeScore
    {
        get => T?.IncludeScore ?? false;
        set => Edit(t => t.IncludeScore = value);
    }

    public string IncludeScoreHelp => L10n.Get(
        "Add the scoreboard's score, period and clock to the crawl");

    public bool SponsorsAvailable => _unlocked("sponsorManager");

    public bool IncludeSponsors
    {
        get => T?.IncludeSponsors ?? false;
        set => Edit(t => t.IncludeSponsors = value);
    }

    /// <summary>Commercial, emergency and half time replace the program, ticker and
    /// all: by default the ticker steps out of the way. On keeps the crawl rolling.</summary>
    public bool KeepRunningInBreaks
    {
        get => T?.ShowDuringCommercialBreaks ?? false;
        set => Edit(t => t.ShowDuringCommercialBreaks = value);
    }

    // --- The label: a fixed tag above the moving line -----------------------

    public bool ShowLabel
    {
        get => T?.ShowLabel ?? false;
        set => Edit(t => t.ShowLabel = value);
    }

    public string LabelText
    {
        get => T?.LabelText ?? "";
        set => Edit(t => t.LabelText = value);
    }

    public string LabelPlaceholder => "SCORE";

    // --- Placement and picture ----------------------------------------------

    public static readonly IReadOnlyList<string> Edges = ["bottom", "top"];

    public string Edge
    {
        get => T?.Position ?? "bottom";
        set => Edit(t => t.Position = value);
    }

    /// <summary>
    /// Any value other than "top" is shown as Bottom, matching the getter's default.
    /// </summary>
    public static string EdgeName(string raw) => L10n.Get(raw == "top" ? "Top" : "Bottom");

    public static readonly IReadOnlyList<string> Pictures = ["overlay", "squeezeFit", "squeezeStretch"];

    public string Picture
    {
        get => T?.Layout ?? "overlay";
        set => Edit(t => t.Layout = value);
    }

    /// <summary>
    /// Unknown values read as "On Top of Video", the same as the default "overlay".
    /// </summary>
    public static string PictureName(string raw) => L10n.Get(raw switch
    {
        "squeezeFit" => "Squeeze — Keep Shape",
        "squeezeStretch" => "Squeeze — Stretch",
        _ => "On Top of Video",
    });

    public double Speed
    {
        get => T?.SpeedPointsPerSecond ?? 120;
        // The speed is rounded to whole points, then clamped. 612.4 becomes 612, then 600. 15
        // becomes 20.
        set => Edit(t => t.SpeedPointsPerSecond = Math.Clamp(Math.Round(value),
            SpeedRange.Min, SpeedRange.Max));
    }

    // --- Lines ---------------------------------------------------------------

    public IReadOnlyList<TickerLine> Lines => T?.Items ?? new List<TickerLine>();
    public string AddLinePlaceholder => L10n.Get("Add a line — e.g. {Eagles 14 – Hawks 10 · Final}");

    public bool AddLine(string text)
    {
        var line = text.Trim();
        // T is checked here because Edit fails silently. The caller learns that nothing was added.
        // Whitespace-only text is rejected.
        if (line.Length == 0 || T is null) return false;
        Edit(t => t.Items.Add(new TickerLine { Text = line }));
        return true;
    }

    /// <summary>
    /// Every line with that id is removed. An unknown id changes nothing but still raises Changed.
    /// </summary>
    public void RemoveLine(Guid id) => Edit(t => t.Items.RemoveAll(l => l.Id == id));
}
