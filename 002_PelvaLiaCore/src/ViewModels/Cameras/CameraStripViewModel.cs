using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>The operator's grouped camera rows (Fixed / Active PTZ / Companion /
/// Guests), rebuilt in one pass on the UI thread when the camera roster or the
/// live state change. PTZ cameras listed under <c>operatorFixedPTZSourceIDs</c>
/// are routed to the Fixed row.</summary>
public sealed partial class CameraStripViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The list is built once, when the type is first used, so the labels keep the localization in
    /// effect at that moment.
    /// </summary>
    public static IReadOnlyList<(PreviewPowerMode mode, string label)> ThrottleItems { get; } = new[]
    {
        (PreviewPowerMode.High, L10n.Get("%@ · %lld fps", "High", 30)),
        (PreviewPowerMode.Med, L10n.Get("%@ · %lld fps", "Med", 10)),
        (PreviewPowerMode.Low, L10n.Get("%@ · %lld fps", "Low", 1)),
        (PreviewPowerMode.Off, L10n.Get("%@ · %lld fps", "Off", 0))
    };

    /// <summary>
    /// The ids under this key are routed to the Fixed row even though they are PTZ capable.
    /// </summary>
    public const string FixedPtzKey = "operatorFixedPTZSourceIDs";

    private readonly Studio _studio;
    private readonly ICameraLiveState _live;
    /// <summary>
    /// When this is null, every command call below is skipped; only the settings change.
    /// </summary>
    private readonly ICameraCommands? _commands;
    private bool _building;

    public CameraStripViewModel(Studio studio,
        ICameraLiveState? live = null, ICameraCommands? commands = null)
    {
        _studio = studio;
        // With no live state given, the null instance stands in, so the code below never checks
        // _live for null.
        _live = live ?? NullCameraLiveState.Instance;
        _commands = commands;
        // Set before the rows are created so that a persist triggered by the initializer's Size
        // and Lines assignments is ignored and does not write the defaults back.
        _building = true;
        foreach (var kind in new[] { OperatorCameraRow.Fixed, OperatorCameraRow.ActivePtz,
            OperatorCameraRow.Companion, OperatorCameraRow.Guests })
        {
            _rowsByKind[kind] = MakeRow(kind);
        }
        _building = false;
        // The handlers are attached before the first Rebuild, and Dispose detaches them. A rebuild
        // already posted can still run after Dispose.
        _live.Changed += OnExternalChange;
        _studio.Cameras.CollectionChanged += OnCamerasChanged;
        Rebuild();
    }

    /// <summary>Hydrates a per-row view model from that row's persisted size/lines
    /// keys (<c>OperatorRowSizing</c>). Size defaults to 150; Lines defaults to
    /// 0 (no cap). Persists on change via <see cref="PersistRow"/>.</summary>
    private CameraRowViewModel MakeRow(OperatorCameraRow row)
    {
        var title = row switch
        {
            OperatorCameraRow.Fixed => L10n.Get("Fixed Cameras"),
            OperatorCameraRow.ActivePtz => L10n.Get("PTZs & Zones"),
            OperatorCameraRow.Companion => L10n.Get("Companion Cameras"),
            _ => L10n.Get("Guests"),
        };
        // Lines is stored as a double and truncated to an int here.
        return new CameraRowViewModel(row, title, PersistRow)
        {
            Size = _studio.Preferences.GetDouble(OperatorRowSizing.SizeKey(row), 150),
            Lines = (int)_studio.Preferences.GetDouble(OperatorRowSizing.LinesKey(row), 0),
        };
    }

    /// <summary>Persists one row's size/lines into that row's keys. Suppressed while
    /// rows are being built or rebuilt (no false persist on rebuild).</summary>
    private void PersistRow(CameraRowViewModel r)
    {
        if (_building) return;
        _studio.Preferences.SetDouble(OperatorRowSizing.SizeKey(r.Row), r.Size);
        _studio.Preferences.SetDouble(OperatorRowSizing.LinesKey(r.Row), r.Lines);
    }

    /// <summary>
    /// The rebuild is posted to the dispatcher so that it runs on the UI thread. Each event posts
    /// its own rebuild.
    /// </summary>
    private void OnExternalChange() => _studio.Dispatcher.Post(Rebuild);
    private void OnCamerasChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => _studio.Dispatcher.Post(Rebuild);

    /// <summary>"Sort cameras into groups": one row per role when on, a single
    /// pooled row when off.</summary>
    public bool GroupedIntoRows
    {
        get => _studio.Settings.OperatorCameraRowsGrouped;
        set
        {
            // The setter persists and rebuilds even when the value is unchanged.
            _studio.Settings.OperatorCameraRowsGrouped = value;
            _studio.SettingsChanged();
            OnPropertyChanged();
            Rebuild();
        }
    }

    // ----- ordering among rows -----

    public static string RawRow(OperatorCameraRow r) => r switch
    {
        OperatorCameraRow.Fixed => "fixed",
        OperatorCameraRow.ActivePtz => "activePTZ",
        OperatorCameraRow.Companion => "companion",
        _ => "guests"
    };

    /// <summary>
    /// The preference holds comma-separated ids. Blank entries, unparsable entries and Guid.Empty
    /// are dropped, and a missing key yields an empty set.
    /// </summary>
    private HashSet<Guid> FixedPtzIds() => _studio.Preferences.GetString(FixedPtzKey)?
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
        .Where(g => g != Guid.Empty).ToHashSet() ?? new HashSet<Guid>();

    public static OperatorCameraRow RowFor(CameraSourceInfo c, ISet<Guid> fixedPtz)
    {
        // The companion check comes first, so a companion always lands in Fixed or Companion,
        // whatever its PTZ capability. A non-PTZ camera, or a PTZ camera listed under the fixed
        // key, goes to Fixed.
        if (c.IsCompanion || c.Type == CameraSourceType.Companion)
            return c.AlwaysAvailable ? OperatorCameraRow.Fixed
                : OperatorCameraRow.Companion;
        if (c.Type == CameraSourceType.GuestSlot) return OperatorCameraRow.Guests;
        if (!c.IsPtzCapable || fixedPtz.Contains(c.Id)) return OperatorCameraRow.Fixed;
        return OperatorCameraRow.ActivePtz;
    }

    /// <summary>NDI cameras show when connected and assigned to a group; local and
    /// screen-capture sources when connected and running. Companion + Guests always
    /// show. Anything else is not shown.</summary>
    private bool Included(CameraSourceInfo c) => c.Type switch
    {
        CameraSourceType.Ndi => c.IsConnected && _studio.Settings.GroupFor(c.Id).IsAssigned(),
        CameraSourceType.Companion => true,
        CameraSourceType.Local or CameraSourceType.ScreenCapture => c.IsConnected && c.IsRunning,
        CameraSourceType.GuestSlot => true,
        _ => false,
    };

    // ----- build the rows -----

    /// <summary>Groups the operator's cameras into up to four <see cref="CameraRowViewModel"/>s
    /// (or a single pooled <c>Fixed</c> row when "Sort cameras into groups" is off):
    /// each source's live state → <see cref="CameraTileViewModel"/>, in
    /// <see cref="CameraOrdering"/> preview order, each row sorted by group when its
    /// per-row "Sort by Group" toggle is on. Reassigns <see cref="CameraRowViewModel.Tiles"/>
    /// on the existing per-kind row objects and publishes the ordered row list
    /// to <see cref="Rows"/>.</summary>
    public void Rebuild()
    {
        // Row properties are reassigned below; this flag keeps PersistRow from writing during the
        // rebuild, and the finally clears it even if a step throws.
        _building = true;
        try
        {
            var s = _studio.Settings;
            var fixedPtz = FixedPtzIds();
            var program = _live.Program;
            var sources = _live.Sources.Where(Included).ToList();
            var ordered = CameraOrdering.Order(
                sources.Select(c => new CameraOrdering.Candidate(c.SourceName, c.Type, c.Id,
                    s.SourceCameraNumbers.GetValueOrDefault(c.Id),
                    s.GroupFor(c.Id).Raw(), c.IsGraphicContent)).ToList(),
                s.AutoSortCamerasByGroup, s.CameraPreviewOrder);
            // Source ids must be unique here, because ToDictionary throws on a duplicate key. The
            // lookup below relies on Order returning only ids from these candidates.
            var byId = sources.ToDictionary(c => c.Id);
            var byRow = new Dictionary<OperatorCameraRow, List<CameraTileViewModel>>();
            foreach (var o in ordered)
            {
                var info = byId[o.Id];
                // With grouping off, every tile is pooled into the Fixed row.
                var row = s.OperatorCameraRowsGrouped ? RowFor(info, fixedPtz)
                    : OperatorCameraRow.Fixed;
                var tile = MakeTile(info, program);
                if (!byRow.TryGetValue(row, out var list)) byRow[row] = list = new();
                list.Add(tile);
            }
            var rows = new List<CameraRowViewModel>();
            foreach (var kind in s.OperatorCameraRowsGrouped
                         ? new[] { OperatorCameraRow.Fixed, OperatorCameraRow.ActivePtz,
                             OperatorCameraRow.Companion, OperatorCameraRow.Guests }
                         : new[] { OperatorCameraRow.Fixed })
            {
                var rowVm = _rowsByKind[kind];
                var tiles = byRow.GetValueOrDefault(kind) ?? new List<CameraTileViewModel>();
                // Only Guests is dropped when empty; the other rows are published even with no
                // tiles. Skipping here also leaves the Guests seen set untouched, so guests
                // returning with the same ids do not re-expand the row.
                if (kind == OperatorCameraRow.Guests && tiles.Count == 0) continue; // no empty guests row
                rowVm.IsSorted = s.OperatorSortedRows.Contains(RawRow(kind));
                if (rowVm.IsSorted) tiles = SortedByGroup(tiles);
                // The DEFAULT expansion (expanded only if the row has tiles) applies
                // ONCE, at the first build — every later refresh leaves expansion
                // alone, so a transient empty snapshot can't re-collapse a row.
                // Auto-EXPAND when a tile appears that this row has not shown
                // before — nothing newly-appearing hides; the operator can still
                // collapse manually after.
                if (!_seenIds.TryGetValue(kind, out var seen))
                    seen = _seenIds[kind] = new HashSet<Guid>();
                // The default expansion (expanded only when the row has tiles) applies only on the
                // very first build. A row first built after that, for example after switching
                // "Sort cameras into groups" on, has an empty seen set, so it expands if it has
                // any tiles.
                if (seen.Count == 0 && !_firstBuildDone) rowVm.IsExpanded = tiles.Count > 0;
                else if (tiles.Any(t => !seen.Contains(t.Id))) rowVm.IsExpanded = true;
                // The seen set is replaced by this build's tiles. A tile that leaves and later
                // returns therefore counts as new and expands the row again.
                seen.Clear(); foreach (var t in tiles) seen.Add(t.Id);
                rowVm.Tiles = tiles; rows.Add(rowVm);
            }
            _firstBuildDone = true;
            // Count excludes the guest slots.
            CameraCount = rows.Where(r => r.Row != OperatorCameraRow.Guests)
                .Sum(r => r.Tiles.Count);
            // A fresh list each time, so the generated setter always sees a different reference
            // and raises the change.
            Rows = rows;
        }
        finally { _building = false; }
    }

    /// <summary>First-build default expansion applied; see <see cref="Rebuild"/>.</summary>
    private bool _firstBuildDone;

    /// <summary>Visible non-guest camera tiles — feeds the header's live camera
    /// count. <c>private set</c> + raise only on change.</summary>
    public int CameraCount
    {
        get => _cameraCount;
        private set
        {
            if (_cameraCount == value) return;
            _cameraCount = value;
            OnPropertyChanged();
        }
    }
    private int _cameraCount;

    /// <summary>Per-row "Sort by Group": orders tiles by group priority, keeping the
    /// current order as tie-break, then the camera number.</summary>
    private static List<CameraTileViewModel> SortedByGroup(List<CameraTileViewModel> tiles)
        => tiles.Select((t, i) => (t, i)).OrderBy(x => x.t.Group.Priority())
            .ThenBy(x => x.i).ThenBy(x => x.t.Number).Select(x => x.t).ToList();

    private CameraTileViewModel MakeTile(CameraSourceInfo c, CameraProgramState program)
    {
        var s = _studio.Settings;
        var group = s.GroupFor(c.Id);
        var number = s.SourceCameraNumbers.GetValueOrDefault(c.Id);
        s.SourceCustomNames.TryGetValue(c.Id, out var custom);
        // Precedence is the source's own positive minimum, then the per-camera setting, then the
        // global one. For example, a source at 0 with a per-camera value of 5 gets 5.
        var effectiveMinFps = c.MinimumFps > 0 ? c.MinimumFps
            : s.PerCameraMinimumFPS.TryGetValue(c.Id, out var perCamera) ? perCamera
            : s.MinimumFPS;
        // The with expression yields a new record and leaves c as it was. The state is computed
        // from c, while the chip is computed from the merged info.
        var info = c with
        {
            MinimumFps = effectiveMinFps,
            // The per-source graphic flag is kept in the settings only, so it is
            // folded into the info here for the tile.
            IsGraphicContent = c.IsGraphicContent
                || s.SourceIsGraphicContent.GetValueOrDefault(c.Id),
            // Companions carry no catalog device name, so their label comes
            // from the settings instead (set via SetDeviceName).
            DeviceName = c.DeviceName ?? s.CompanionDeviceNames.GetValueOrDefault(c.Id),
        };
        var state = CameraPresentation.StateFor(c.Id, c.IsMuted, program);
        var chip = CameraPresentation.ChipFor(s.QualityChipMetric, info);
        // "Click to Override and Freeze": only assigned, non-graphic, healthy cameras.
        var clickable = group.IsAssigned() && !info.IsGraphicContent
            && string.IsNullOrEmpty(c.HealthReason);
        return new CameraTileViewModel(info, group, number, custom,
            _live.ShortcutLabel(c.Id), state, chip, s.QualityChipMetric, CommandHeld, clickable);
    }

    /// <summary>Toggles a row's "Sort by Group" setting.</summary>
    public void ToggleRowSorted(OperatorCameraRow row)
    {
        var raw = RawRow(row);
        // Remove returns false when the row is absent, in which case it is added, so each call
        // flips the setting.
        if (!_studio.Settings.OperatorSortedRows.Remove(raw))
            _studio.Settings.OperatorSortedRows.Add(raw);
        _studio.SettingsChanged();
        Rebuild();
    }

    [ObservableProperty] private bool _commandHeld;
    /// <summary>
    /// Tiles receive CommandHeld when they are constructed, so a change takes effect only through a
    /// rebuild.
    /// </summary>
    partial void OnCommandHeldChanged(bool value) => Rebuild();

    /// <summary>One pooled row (no grouping) when "Sort cameras into groups" is
    /// off, or up to four per-role rows; always a fresh list so the bound
    /// collection identity changes on rebuild.</summary>
    [ObservableProperty] private List<CameraRowViewModel> _rows = new();

    /// <summary>One <see cref="CameraRowViewModel"/> per row kind, kept across
    /// <see cref="Rebuild"/>s: the SAME instance flows into <see cref="Rows"/>.</summary>
    private readonly Dictionary<OperatorCameraRow, CameraRowViewModel> _rowsByKind = new();

    /// <summary>Auto-expand memory: the tile ids rendered per row in the last build —
    /// any tile new to a row on the next refresh expands the row, so appearing
    /// tiles are never hidden under a collapsed row.</summary>
    private readonly Dictionary<OperatorCameraRow, HashSet<Guid>> _seenIds = new();

    /// <summary>The preview-throttle power mode.</summary>
    public PreviewPowerMode PreviewThrottle => _studio.Settings.CameraPowerMode;

    public void SetPreviewThrottle(PreviewPowerMode mode)
    {
        _studio.Settings.CameraPowerMode = mode;
        _studio.SettingsChanged();
        // The setting is stored even when there are no commands to forward it to.
        _commands?.SetPreviewThrottle(mode); // engine re-applies rates
        OnPropertyChanged(nameof(PreviewThrottle));
    }

    /// <summary>A camera tile was clicked: the one-time intro sheet first;
    /// afterwards, only while click-to-override is ON. The sheet
    /// (<see cref="IntroSheetSourceId"/>) sets the preference and, when enabled,
    /// runs the override for the pending click.</summary>
    [ObservableProperty] private Guid? _introSheetSourceId;

    public void TileClicked(Guid id)
    {
        var s = _studio.Settings;
        // The first click only opens the intro sheet and remembers the clicked id; no override
        // runs.
        if (!s.HasShownClickToOverridePrompt) { IntroSheetSourceId = id; return; }
        if (s.ClickToOverrideEnabled) _commands?.ToggleOverride(id);
    }

    public void ConfirmIntroSheet(bool enable)
    {
        var s = _studio.Settings;
        s.ClickToOverrideEnabled = enable;
        s.HasShownClickToOverridePrompt = true;
        _studio.SettingsChanged();
        // The pending id is read before it is cleared, so the confirmed click can still be
        // applied.
        var pending = IntroSheetSourceId;
        IntroSheetSourceId = null;
        // Confirming ON also applies the override for the pending click.
        if (enable && pending is { } id) _commands?.ToggleOverride(id);
    }

    /// <summary>The menu's "Override Camera" — regardless of the click gate.</summary>
    public void ToggleOverride(Guid id) => _commands?.ToggleOverride(id);

    /// <summary>Is <paramref name="id"/> the current override? Read-only,
    /// from the live program snapshot (<c>OverrideSourceId</c>).</summary>
    public bool IsOverride(Guid id) => _live.Program.OverrideSourceId == id;

    /// <summary>"Click to Override and Freeze": when ON, a click on an assigned,
    /// non-graphic, healthy camera tile toggles its override.</summary>
    public bool ClickToOverrideEnabled
    {
        get => _studio.Settings.ClickToOverrideEnabled;
        set
        {
            _studio.Settings.ClickToOverrideEnabled = value;
            _studio.SettingsChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>Sets the operator's graphic-content flag for a source; it is folded
    /// into the tile's <c>CameraSourceInfo</c> in <c>Rebuild</c>.</summary>
    public void SetGraphicContent(Guid id, bool value)
    {
        _studio.Settings.SourceIsGraphicContent[id] = value;
        _studio.Changed();
        Rebuild();
    }

    /// <summary>Sets a companion's device name. An empty/whitespace name clears it
    /// back to the catalog device name.</summary>
    public void SetDeviceName(Guid id, string name)
    {
        // A whitespace-only name clears the entry; any other name is stored trimmed.
        if (string.IsNullOrWhiteSpace(name))
            _studio.Settings.CompanionDeviceNames.Remove(id);
        else
            _studio.Settings.CompanionDeviceNames[id] = name.Trim();
        _studio.SettingsChanged();
        Rebuild();
    }

    /// <summary>Assigns a camera to a group, optionally with a number.</summary>
    public void AssignGroup(Guid id, CameraGroup group, int? number = null)
    {
        _studio.AssignCamera(id, group, number);
        Rebuild(); // group changes recolor + re-partition rows
    }

    /// <summary>Changes a camera's number by re-assigning it to its SAME group
    /// with the new number.</summary>
    public void SetNumber(Guid id, int number)
        => AssignGroup(id, _studio.Settings.GroupFor(id), number);

    /// <summary>
    /// No number is passed, so the assignment is made with a null number.
    /// </summary>
    public void Unassign(Guid id) => AssignGroup(id, CameraGroup.Unassigned);

    public void Rename(Guid id, string name)
    {
        _studio.SetCameraCustomName(id, name);
        Rebuild();
    }

    public void RemoveCamera(Guid id, bool autoReconnect)
    {
        _commands?.RemoveCamera(id, autoReconnect);
        Rebuild();
    }

    /// <summary>Camera numbers already held by other cameras of
    /// <paramref name="group"/> (excluding <paramref name="except"/>).</summary>
    public HashSet<int> UsedNumbers(CameraGroup group, Guid except) =>
        UsedNumbersIn(_studio.Settings, group, except);

    /// <summary>Pure form of <see cref="UsedNumbers"/>: positive numbers of the
    /// group's other cameras.</summary>
    public static HashSet<int> UsedNumbersIn(AppSettings s, CameraGroup group, Guid except)
        => s.SourceGroups.Where(p => p.Value == group && p.Key != except)
            .Select(p => s.SourceCameraNumbers.GetValueOrDefault(p.Key))
            .Where(n => n > 0).ToHashSet();

    /// <summary>Manual drag: turns off automatic sorting by group and moves the
    /// dragged camera within the current preview order.</summary>
    public void Move(Guid dragged, Guid target)
    {
        var s = _studio.Settings;
        // The ids come from the tiles in their displayed order across all rows, formatted with
        // SourceIdentity because the preview order stores strings.
        var all = Rows.SelectMany(r => r.Tiles).Select(t => SourceIdentity.Format(t.Id)).ToList();
        var order = CameraOrdering.Move(s.CameraPreviewOrder, all,
            SourceIdentity.Format(dragged), SourceIdentity.Format(target));
        // Dragging turns automatic group sorting off, and the new order is passed to
        // CameraOrdering on the rebuild below.
        s.AutoSortCamerasByGroup = false; s.CameraPreviewOrder = order;
        _studio.SettingsChanged();
        Rebuild();
    }

    public void Dispose()
    {
        _live.Changed -= OnExternalChange;
        _studio.Cameras.CollectionChanged -= OnCamerasChanged;
    }
}
