/*
 * Edits a camera movement through an immutable draft copy, leaving the movement it was opened with
 * untouched so that dirtiness, the name fallback and restoring can refer back to it. Each property
 * setter routes through Edit, which swaps in a `with` copy of Draft, usually with the value
 * clamped, and then announces that every property changed so derived captions and visibility flags
 * refresh together. An optional camera id plus PTZ controller adds camera-specific settle time,
 * preset names, a narrower slot range and capability notes; without both, studio defaults apply.
 * Save writes the draft to the studio's movement store unless the module is locked, and
 * RestoreDefault resets the store entry and reloads the library copy.
 */
namespace PelvaLia.Core.ViewModels.CameraActions;

using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Pairs a movement field with its display label and hint; Fields builds a fresh set of these on
/// every read.
/// </summary>
public sealed record EditorField(MovementField Field, string Label, string Hint);

public sealed partial class MovementEditorViewModel : ObservableObject
{
    /// <summary>
    /// Camera-specific behaviour needs both sourceId and ptz; with either one missing, the
    /// studio-wide fallbacks are used instead.
    /// </summary>
    public MovementEditorViewModel(Studio studio, CameraMovement movement,
        Guid? sourceId = null, PtzController? ptz = null)
    {
        _studio = studio;
        _ptz = ptz;
        _original = movement;
        // The draft starts out equal to the original, so IsDirty is false until an edit changes a
        // value.
        _draft = movement;
        SourceId = sourceId;
    }

    private readonly Studio _studio;
    private readonly PtzController? _ptz;
    private readonly CameraMovement _original;

    [ObservableProperty] private CameraMovement _draft;

    /// <summary>
    /// The camera this movement came from, when there is one. A movement
    /// edited from the scene view knows its camera; one opened from the movement
    /// library does not.
    /// </summary>
    public Guid? SourceId { get; }

    #region Settings

    /// <summary>
    /// While the module is locked, Save returns without writing anything.
    /// </summary>
    public bool IsLocked => !_studio.ModuleUnlocked("cinematicMotion");
    /// <summary>
    /// Compares against the movement passed to the constructor, and that is never updated, so the
    /// editor still reports dirty after a Save.
    /// </summary>
    public bool IsDirty => Draft != _original;

    #region Fields

    public string Name
    {
        get => Draft.Name;
        // The name is stored untrimmed while typing; trimming and the blank-name fallback happen
        // only in Save.
        set => Edit(m => m with { Name = value });
    }

    public static string NamePlaceholder => EditorText("Movement name");

    public string ShapeName => EditorText(MovementEnumInfo.DisplayName(Draft.Shape));

    public string Summary => Draft.Summary;

    /// <summary>
    /// Rebuilt on every read from the draft's visible fields, so a shape change shows its new set
    /// of fields after the all-properties notification.
    /// </summary>
    public IReadOnlyList<EditorField> Fields => Draft.VisibleFields
        .Select(f => new EditorField(f, EditorText(MovementEnumInfo.Label(f)), EditorText(MovementEnumInfo.Hint(f))))
        .ToList();

    /// <summary>
    /// How long a preset takes to land on the same camera. Safe: a movement
    /// edited without a camera, for example from the movement library, gets the
    /// standard time rather than nothing.
    /// </summary>
    public double SettleSeconds => SourceId is { } id && _ptz is not null
        ? _ptz.PresetSettleSeconds(id)
        : _studio.Settings.MovementPresetSettleSeconds;

    /// <summary>
    /// Move time plus the settle time for every preset the movement calls, so an
    /// edit that adds a stop shows the longer total here rather than on the wall
    /// clock minutes later.
    /// </summary>
    public string TakesAbout => EditorText("Takes about %lld seconds.",
        (int)Math.Round(CameraMovement.Duration(Draft, SettleSeconds)));

    /// <summary>
    /// Keys carry printf-style placeholders such as %lld, which PtzText.Get fills from args.
    /// </summary>
    static string EditorText(string key, params object[] args) => PtzText.Get(key, args);

    void Edit(Func<CameraMovement, CameraMovement> change)
    {
        Draft = change(Draft);
        // An empty property name tells bindings that everything changed, which computed values
        // like SpeedText, TakesAbout and ShowsSpeedSlider need because they raise no notifications
        // of their own.
        OnPropertyChanged(string.Empty);
    }

    public const double MinSpeed = 0.02, MaxSpeed = 1;

    public double Speed
    {
        get => Draft.Speed;
        // Out-of-range input is clamped, not rejected: setting 1.5 stores 1, and SpeedText then
        // reads "100%"; 0.5 reads "50%".
        set => Edit(m => m with { Speed = Math.Clamp(value, MinSpeed, MaxSpeed) });
    }

    public string SpeedText => $"{(int)Math.Round(Draft.Speed * 100)}%";

    /// <summary>
    /// Move at the slowest speed this camera can. The slider then has nothing to
    /// do, so it goes away rather than sitting there inert.
    /// </summary>
    public bool SlowestSpeed
    {
        // The getter reads the resolved value while the setter writes the raw SlowestSpeed, so
        // what is shown can differ from what was last set.
        get => Draft.ResolvedSlowest;
        set => Edit(m => m with { SlowestSpeed = value });
    }

    public bool ShowsSlowestToggle => Draft.Shape == MovementShape.Crawl;
    /// <summary>
    /// The slider hides only for the Crawl shape with the slowest-speed option on; every other
    /// shape keeps it.
    /// </summary>
    public bool ShowsSpeedSlider => !ShowsSlowestToggle || !SlowestSpeed;

    public static string SlowestTooltip => EditorText(
        "Use the slowest speed this camera actually moves at, measured when it was calibrated");

    public const double MinSeconds = 0.5, MaxSeconds = 600;

    public double Seconds
    {
        get => Draft.Seconds;
        // Limited to between 0.5 and 600 seconds.
        set => Edit(m => m with { Seconds = Math.Clamp(value, MinSeconds, MaxSeconds) });
    }

    /// <summary>
    /// MaxDwell (60) doubles as seconds per minute here: 90 shows "1.5 min", exactly 60 shows "1.0
    /// min" and 45 shows "45.0 s".
    /// </summary>
    public string SecondsText => Draft.Seconds >= MaxDwell ? $"{Draft.Seconds / MaxDwell:0.0} min" : $"{Draft.Seconds:0.0} s";

    public const double MaxPreRoll = 30, MaxDwell = 60;

    public double PreRollSeconds
    {
        get => Draft.PreRollSeconds;
        // Pre-roll runs from 0 to 30 seconds and dwell, below, from 0 to 60.
        set => Edit(m => m with { PreRollSeconds = Math.Clamp(value, 0, MaxPreRoll) });
    }

    public double DwellSeconds
    {
        get => Draft.DwellSeconds;
        set => Edit(m => m with { DwellSeconds = Math.Clamp(value, 0, MaxDwell) });
    }

    public MovementAxis Axis
    {
        get => Draft.Axis;
        set => Edit(m => m with { Axis = value });
    }

    public static IReadOnlyList<MovementAxis> Axes => Enum.GetValues<MovementAxis>();

    public bool PositiveDirection
    {
        get => Draft.PositiveDirection;
        set => Edit(m => m with { PositiveDirection = value });
    }

    /// <summary>
    /// The two direction names for the picked axis, usually Right/Left or
    /// Up/Down.
    /// </summary>
    public (string Positive, string Negative) DirectionNames => (
        EditorText(MovementEnumInfo.DirectionName(Draft.Axis, true)),
        EditorText(MovementEnumInfo.DirectionName(Draft.Axis, false)));

    public bool ShowsBackAndForth => Draft.Shape == MovementShape.Crawl;

    public bool BackAndForth
    {
        get => Draft.ResolvedBreathes;
        set => Edit(m => m with { Breathes = value });
    }

    public static string BackAndForthTooltip => EditorText(
        "Move one way for the seconds, then back the other way, and repeat");

    public int BreathCycles
    {
        get => Draft.ResolvedBreathCycles;
        // Values below 1 become 1 and values above 50 become 50.
        set => Edit(m => m with { BreathCycles = Math.Clamp(value, 1, 50) });
    }

    public string CyclesText => EditorText("%lld times there and back", BreathCycles);

    public bool Returns
    {
        get => Draft.ReturnsToStart;
        set => Edit(m => m with { ReturnsToStart = value });
    }

    /// <summary>
    /// Returning is blocked only for a Traverse that starts wherever the camera already is.
    /// </summary>
    public bool CanReturn => Draft.Shape != MovementShape.Traverse || !Draft.TraverseStartsWhereItIs.GetValueOrDefault();

    #endregion

    #region Presets

    /// <summary>The largest slot a preset selector offers.</summary>
    public int MaxPresetSlot => SourceId is null ? MaxFreeSlot : MaxSlot;

    /// <summary>
    /// Used by every preset setter: with a camera, 20 becomes 12; from the library (no camera), 20
    /// stays, up to 255.
    /// </summary>
    int Clamp(int n) => Math.Clamp(n, MinSlot, MaxPresetSlot);

    /// <summary>
    /// Whether the movement goes to a preset rather than tightening in on what
    /// the camera is looking at, which needs no stored shot at all.
    /// </summary>
    public bool GoesToPreset
    {
        get => !Draft.IsPunchFromCurrent;
        // Going to a preset clears RecallsFromCurrent to null; switching it off sets it to true.
        set => Edit(m => m with { RecallsFromCurrent = value ? null : true });
    }

    public static string PunchFromCurrentNote => EditorText(
        "No preset: tightens the shot from wherever the camera is pointing.");

    public int TargetPreset { get => Draft.TargetPreset; set => Edit(m => m with { TargetPreset = Clamp(value) }); }

    public int FromPreset { get => Draft.FromPreset; set => Edit(m => m with { FromPreset = Clamp(value) }); }

    public int ToPreset { get => Draft.ToPreset; set => Edit(m => m with { ToPreset = Clamp(value) }); }

    public bool SendsToStartFirst
    {
        // For Traverse, anything other than an explicit true in TraverseStartsWhereItIs, including
        // null, counts as sending to the start; other shapes send only when a StartPreset is set.
        get => Draft.Shape == MovementShape.Traverse ? Draft.TraverseStartsWhereItIs != true : Draft.StartPreset is not null;
        // Turning the start off for a Traverse also forces ReturnsToStart to false, which matches
        // CanReturn becoming false.
        set => Edit(m => m.Shape == MovementShape.Traverse
            ? m with { TraverseStartsWhereItIs = value ? null : true, ReturnsToStart = value ? m.ReturnsToStart : false }
            : m with { StartPreset = value ? (m.StartPreset ?? MinSlot) : null });
    }

    /// <summary>
    /// Reads as slot 1 when no start preset is set, so the selector always has a value to show.
    /// </summary>
    public int StartPreset { get => Draft.StartPreset ?? MinSlot; set => Edit(m => m with { StartPreset = Clamp(value) }); }

    public bool ParksAtEnd
    {
        get => Draft.EndPreset is not null;
        // Same pattern as the start preset: enabling reuses the old slot or picks 1, and disabling
        // clears it to null.
        set => Edit(m => m with { EndPreset = value ? (m.EndPreset ?? MinSlot) : null });
    }

    public int EndPreset { get => Draft.EndPreset ?? MinSlot; set => Edit(m => m with { EndPreset = Clamp(value) }); }

    public string PresetCaption(int slot)
    {
        // Without both a camera id and a controller, no names are looked up and the caption is
        // just the numbered fallback.
        var all = SourceId is { } id ? _ptz?.State(id) : null;
        // Stored preset indexes are zero-based while slots are one-based: slot 3 looks up
        // PresetIndex 2.
        var name = all?.Presets.FirstOrDefault(p => p.PresetIndex == slot - 1)?.Name;
        var fallback = EditorText("Preset %lld", slot);
        // The stored name is appended only when it is non-empty and differs from the fallback,
        // giving for example "Preset 3 · Wide".
        return string.IsNullOrEmpty(name) || name == fallback ? fallback : $"{fallback} · {name}";
    }

    #endregion

    #region How the shots look

    public MovementFocusMode? Focus
    {
        get => Draft.FocusMode;
        set => Edit(m => m with { FocusMode = value });
    }

    public MovementWhiteBalanceMode? WhiteBalance
    {
        get => Draft.WhiteBalance;
        set => Edit(m => m with { WhiteBalance = value });
    }

    public bool AutoExposure
    {
        get => Draft.Exposure == MovementExposureMode.Auto;
        // Turning auto off sets Exposure to null, not to another mode.
        set => Edit(m => m with { Exposure = value ? MovementExposureMode.Auto : null });
    }

    public static string LeaveAlone => EditorText("Leave alone");

    #endregion

    #region Dolly zoom

    public DollyZoomMode DollyMode
    {
        get => Draft.ResolvedDollyMode;
        set => Edit(m => m with { DollyMode = value });
    }

    public DollyZoomDirection DollyDirection
    {
        get => Draft.ResolvedDollyDirection;
        set => Edit(m => m with { DollyDirection = value });
    }

    /// <summary>The magnitude control.</summary>
    public double DollyStrength
    {
        // An unset strength reads as 1; input is clamped to 0.1..4, sharing its upper bound with
        // MaxPunch.
        get => Draft.DollyStrength ?? 1;
        set => Edit(m => m with { DollyStrength = Math.Clamp(value, 0.1, MaxPunch) });
    }

    public string DollyStrengthText => $"{DollyStrength:0.0}×";

    #endregion

    #region Punch in

    public const double MinPunch = 1.1, MaxPunch = 4, MinPunchTime = 0.1, MaxPunchTime = 5;

    public double PunchAmount
    {
        get => Draft.ResolvedPunchFactor;
        // Punch factor is clamped to 1.1..4 and punch time, below, to 0.1..5 seconds.
        set => Edit(m => m with { PunchFactor = Math.Clamp(value, MinPunch, MaxPunch) });
    }

    public string PunchAmountText => $"{PunchAmount:0.0}×";

    public double PunchSeconds
    {
        get => Draft.ResolvedPunchSeconds;
        set => Edit(m => m with { PunchSeconds = Math.Clamp(value, MinPunchTime, MaxPunchTime) });
    }

    #endregion

    public MovementRunsWith? RunsWith
    {
        get => Draft.RunsWith;
        set => Edit(m => m with { RunsWith = value });
    }

    public const int MinSlot = 1;
    public const int MaxSlot = 12;
    public const int MinFreeSlot = 1;
    /// <summary>
    /// Without a camera, preset selectors allow slots up to this value instead of MaxSlot.
    /// </summary>
    public const int MaxFreeSlot = 255;

    #endregion

    #region Capability

    /// <summary>Why this movement cannot be offered on this camera, with how to fix it.</summary>
    public (MovementAvailability State, string Note)? CapabilityNote
    {
        get
        {
            // No note can be given without a camera to check against.
            if (SourceId is not {} id || _ptz is null) return null;
            var (state, note) = _ptz.Availability(Draft.Requirements, id);
            // A fully available movement gives null, so nothing is shown.
            return state == MovementAvailability.Full ? null : (state, note);
        }
    }

    #endregion

    /// <summary>
    /// Only built-in movements that the library still contains can be restored.
    /// </summary>
    public bool CanRestoreDefault => _original.IsBuiltIn && MovementLibrary.Find(_original.Id) != null;

    public static string RestoreTitle => EditorText("Restore Default?");
    public static string RestoreMessage => EditorText(
        "This movement goes back to the settings PelvaLia shipped.");

    public void Save()
    {
        if (IsLocked) return;
        // The saved name is trimmed, and an all-blank name falls back to the original name.
        _studio.Movements.Set(Draft with
        {
            Name = Draft.Name.Trim().Length == 0 ? _original.Name : Draft.Name.Trim(),
        });
    }

    public void RestoreDefault()
    {
        if (!CanRestoreDefault) return;
        _studio.Movements.Reset(_original.Id);
        // The null-forgiving operator relies on the check in CanRestoreDefault having found this
        // id in the library.
        Draft = MovementLibrary.Find(_original.Id)!;
        // The whole draft was replaced outside Edit, so every bound property is refreshed here
        // too.
        OnPropertyChanged(string.Empty);
    }
}
