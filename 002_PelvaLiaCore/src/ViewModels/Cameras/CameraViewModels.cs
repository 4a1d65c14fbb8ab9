using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>One operator preview tile. Plain values built by the owner,
/// so the hot path rebuilds instances instead of notifying.</summary>
public sealed class CameraTileViewModel
{
    public CameraTileViewModel(
        CameraSourceInfo source,
        CameraGroup group,
        int number,
        string customName,
        string? shortcutLabel,
        TileState state,
        ChipReading? chip,
        QualityChipMetric metric,
        bool commandHeld,
        bool aiEligible)
    {
        Source = source;
        Group = group;
        Number = number;
        CustomName = customName;
        ShortcutLabel = shortcutLabel;
        State = state;
        Chip = chip;
        Metric = metric;
        CommandHeld = commandHeld;
        IsEligible = aiEligible;
    }

    public CameraSourceInfo Source { get; }
    public Guid Id => Source.Id;
    public CameraGroup Group { get; }
    public int Number { get; }
    public string CustomName { get; }
    public string? ShortcutLabel { get; }
    public TileState State { get; }
    public ChipReading? Chip { get; }
    public QualityChipMetric Metric { get; }
    public bool CommandHeld { get; }
    public bool IsEligible { get; }

    public string GroupColorHex => CameraPresentation.GroupColorHex(Group);
    public string DisplayName => CameraNumbering.DisplayName(CustomName, Group.Raw(), Number);
    public string Caption => CameraPresentation.Caption(Source, Group, Number, CustomName, CommandHeld);
    public string CaptionTooltip => Source.SourceName;

    /// <summary>The shortcut pill, shown when the tile has a shortcut or
    /// Command is held. Monitor-only tiles carry no pill.</summary>
    public bool ShowsPill => !Source.IsMonitorOnly &&
        (ShortcutLabel is not null || CommandHeld);
    /// <summary>
    /// Is "" when the pill shows only because Command is held.
    /// </summary>
    public string PillText => ShortcutLabel ?? "";
    /// <summary>"" until Command is held, then the tile's name — so the
    /// pill reveals its name on demand without a second pill.</summary>
    public string PillNameText => CommandHeld ? DisplayName : "";

    public bool IsLive => State.Kind == TileStateKind.Live;
    public bool IsOnDeck => State.Kind == TileStateKind.OnDeck;

    /// <summary>The word for the tile's state, from CameraPresentation.</summary>
    public string StateText => CameraPresentation.StateText(State);

    public bool HasState => State.Kind != TileStateKind.Normal;

    /// <summary>The on-deck countdown in whole seconds, rounded up —
    /// "1s".</summary>
    public string CountdownText =>
        State is { Kind: TileStateKind.OnDeck, CountdownSeconds: > 0 } s
            ? $"{(int)Math.Ceiling(s.CountdownSeconds)}s"
            : "";

    /// <summary>
    /// With no shortcut, the unmute hint falls back to the localized "the same number".
    /// </summary>
    public string StateTooltip => State.Kind == TileStateKind.Muted
        ? L10n.Get("Muted — press Cmd-%@ to unmute",
            ShortcutLabel ?? L10n.Get("the same number"))
        : "";

    /// <summary>The PTZ chip: the crosshair glyph for a PTZ camera, a crop
    /// icon for a Virtual PTZ zone. Graphics never carry the
    /// chip.</summary>
    public bool ShowsPtzChip =>
        (Source.IsPtzCapable || Source.IsVirtualPtz) && !Source.IsGraphicContent;
    /// <summary>
    /// A source that is both PTZ-capable and a Virtual PTZ zone gets the PTZ glyph. Only a
    /// zone-only source gets the crop glyph.
    /// </summary>
    public string PtzGlyph =>
        Source.IsVirtualPtz && !Source.IsPtzCapable ? "\uE7A8" : "\uE9A9";
    public string PtzText => L10n.Get("PTZ");

    public string ChipText => HealthChip.Text(Chip, Source.Fps, Source.PtzZoomText);
    /// <summary>
    /// ChipText is rebuilt on every read.
    /// </summary>
    public bool HasChip => ChipText.Length > 0;

    /// <summary>The chip's color, grey when there is no reading.</summary>
    public string ChipColorHex => Chip is { } c ? CameraPresentation.ChipColorHex(c.Color) : "#8E8E93";

    /// <summary>Hover detail — one line per part of the verdict (the
    /// enabled metric's value, the FPS, the reason).</summary>
    public string ChipTooltip
    {
        get
        {
            var lines = new List<string>();
            if (Chip is { } c) lines.Add($"{CameraPresentation.ChipDisplayName(Metric)}: {c.Percent}%");
            // FPS is truncated, so 29.97 shows as 29 and anything below 1 is left out.
            if ((int)Source.Fps > 0) lines.Add($"FPS: {(int)Source.Fps}");
            if (!string.IsNullOrEmpty(Source.HealthReason)) lines.Add(Source.HealthReason!);
            return string.Join("\n", lines);
        }
    }

    /// <summary>The low-speed cue for an assigned, non-graphic tile whose
    /// FPS is below its minimum.</summary>
    public bool ShowsLowFpsWash =>
        !Source.IsGraphicContent && Group.IsAssigned() &&
        Source.Fps > 0 && Source.Fps < Source.MinimumFps;

    /// <summary>AutoSwitcher's bar for a write-off.</summary>
    public bool ShowsHealthStrip => !string.IsNullOrEmpty(Source.HealthReason);
    public string HealthStripText => Source.HealthReason ?? "";

    public string GfxText => Source.IsGraphicContent ? L10n.Get("GFX") : "";

    /// <summary>AutoSwitcher's reason whenever it has one (a write-off),
    /// the quiet "Eligible" line otherwise, empty when neither
    /// applies.</summary>
    public string Tooltip
    {
        get
        {
            // A health reason takes precedence over eligibility, so a written-off tile never shows
            // the "Eligible" line.
            if (ShowsHealthStrip)
                return "⚠️ AutoSwitcher: " + Source.HealthReason;
            return IsEligible ? L10n.Get("Eligible — AutoSwitcher may pick this camera next") : "";
        }
    }

    /// <summary>The shortcut tag, with the group letter + number form as
    /// the fallback for an assigned tile.</summary>
    public string Reference => CameraPresentation.Reference(
        ShortcutLabel, Group.IsAssigned() ? Group.Letter() + Number.ToString() : "");

    public string OnAirMenuText => Group.IsAssigned()
        ? L10n.Get("Put Camera %@ On Air", Reference)
        : L10n.Get("Put Camera On Air");

    public bool ShowsPreviewOff(PreviewPowerMode mode) => mode == PreviewPowerMode.Off;
}

/// <summary>One directory row with its own size/lines controls.</summary>
public sealed partial class CameraRowViewModel : ObservableObject
{
    private readonly Action<CameraRowViewModel> _persist;

    [ObservableProperty]
    private int _lines;

    [ObservableProperty]
    private bool _isSorted;

    [ObservableProperty]
    private List<CameraTileViewModel> _tiles = new();

    [ObservableProperty]
    private bool _isExpanded = true;

    [ObservableProperty]
    private double _size = 150;

    public CameraRowViewModel(OperatorCameraRow row, string title, Action<CameraRowViewModel> persist)
    {
        Row = row;
        Title = title;
        _persist = persist;
    }

    public OperatorCameraRow Row { get; }
    public string Title { get; }
    public int Count => Tiles.Count;
    public string CountText => $"({Count})";

    /// <summary>The size slider and the lines button only mean something
    /// on an expanded row, so they show only then — never on a row with
    /// nothing to size.</summary>
    public bool ShowsControls => IsExpanded && Count > 0;
    public bool IsAuto => Lines == 0;
    public double SizeMinimum => OperatorRowSizing.Range(Row).smallest;
    public double SizeMaximum => OperatorRowSizing.Range(Row).largest;
    public double SizeOpacity => IsAuto ? 0.35 : 1;
    public string LinesLabel => OperatorRowSizing.LinesLabel(Lines);

    public string SizeTooltip => IsAuto
        ? L10n.Get("Disabled because Auto Preview Sizes is on — click A to set the size yourself")
        : L10n.Get("Preview size — the mark is 100%, the smallest size that still shows the speed dial");
    public string LinesTooltip => L10n.Get(
        "Lines of previews in this row: A (Auto) fits every preview on screen at the largest size, or 1, 2 or 3 — click to change");

    /// <summary>
    /// Only the active PTZ row shows the empty-state text. Other empty rows show nothing.
    /// </summary>
    public bool IsEmptyPtz => Row == OperatorCameraRow.ActivePtz && Count == 0;
    public string EmptyText => L10n.Get("No PTZ cameras or zones");

    public void CycleLines() => Lines = OperatorRowSizing.NextLines(Lines);
    public void ToggleExpanded() => IsExpanded = !IsExpanded;

    /// <summary>One measurement of this row's tiles: in Auto the row fits
    /// every tile, otherwise the set size is clamped to the row's
    /// range.</summary>
    public (double size, List<List<CameraTileViewModel>> lines) Layout(double available)
    {
        var range = OperatorRowSizing.Range(Row);
        // Monitor-only tiles count as half a tile when the row is fitted, so a row of two cameras
        // and two monitors weighs 3.0.
        var weights = Tiles.Select(t => t.Source.IsMonitorOnly ? 0.5 : 1.0).ToList();
        if (Lines == 0)
        {
            var (size, linesNeeded) = OperatorRowSizing.Fit(weights, available, range.smallest, range.largest);
            return (size, OperatorRowSizing.SplitLines(Tiles, linesNeeded));
        }
        // The stored Size is clamped only for this measurement and is never written back, so a
        // saved size outside the row's range does not trigger a save.
        return (Math.Clamp(Size, range.smallest, range.largest), OperatorRowSizing.SplitLines(Tiles, Lines));
    }

    /// <summary>
    /// Count and the properties built on it are computed from Tiles, so they are raised here.
    /// Changing the existing list in place raises nothing; the owner must assign a new list.
    /// </summary>
    partial void OnTilesChanged(List<CameraTileViewModel> value)
    {
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(ShowsControls));
        OnPropertyChanged(nameof(IsEmptyPtz));
    }

    /// <summary>
    /// ShowsControls depends on both IsExpanded and Count. Expanding or collapsing does not call
    /// persist.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowsControls));
    }

    /// <summary>
    /// Every slider step calls persist, with no debounce.
    /// </summary>
    partial void OnSizeChanged(double value)
    {
        _persist(this);
    }

    /// <summary>
    /// Besides direct sets, CycleLines lands here. The Auto-dependent properties are raised before
    /// the row is saved.
    /// </summary>
    partial void OnLinesChanged(int value)
    {
        OnPropertyChanged(nameof(IsAuto));
        OnPropertyChanged(nameof(SizeOpacity));
        OnPropertyChanged(nameof(LinesLabel));
        OnPropertyChanged(nameof(SizeTooltip));
        _persist(this);
    }
}
