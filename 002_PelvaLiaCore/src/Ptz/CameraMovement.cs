using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// A saved camera move: its shape, the presets it runs between, its speed and timing, and the
/// optional lens settings it applies.
/// </summary>
public sealed partial record CameraMovement
{
    /// <summary>The loosest punch factor a movement may ask for.</summary>
    public const double MinPunchFactor = 1.10;

    /// <summary>A punch can go no tighter than this, however it is asked.</summary>
    public const double MaxPunchFactor = 4.0;

    /// <summary>The punch factor used when a movement names none.</summary>
    public const double DefaultPunchFactor = 1.50;
    /// <summary>The punch time used when a movement names none.</summary>
    public const double DefaultPunchSeconds = 0.6;
    /// <summary>The slowest digital zoom speed, as a fraction of full speed.</summary>
    public const double SlowestDigitalSpeed = 0.02;
    /// <summary>
    /// These bounds hold ResolvedBreathCycles, which multiplies a breathing crawl's duration by
    /// twice the cycle count.
    /// </summary>
    public const int MinBreathCycles = 1;
    public const int MaxBreathCycles = 50;
    public const int DefaultBreathCycles = 3;

    // -----------------------------------------------------------------------------------------
    // Serialization

    [JsonPropertyName("id")]
    [JsonRequired]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    [JsonRequired]
    public string Name { get; init; } = "";

    [JsonPropertyName("summary")]
    [JsonRequired]
    public string Summary { get; init; } = "";

    [JsonPropertyName("pack")]
    [JsonRequired]
    public MovementPack Pack { get; init; }

    [JsonPropertyName("shape")]
    [JsonRequired]
    public MovementShape Shape { get; init; }

    /// <summary>The camera slot a recall lands on.</summary>
    [JsonPropertyName("targetPreset")]
    public int TargetPreset { get; init; } = 1;

    /// <summary>The camera slots a traverse runs between.</summary>
    [JsonPropertyName("fromPreset")]
    public int FromPreset { get; init; } = 1;

    [JsonPropertyName("toPreset")]
    public int ToPreset { get; init; } = 2;

    [JsonPropertyName("axis")]
    public MovementAxis Axis { get; init; } = MovementAxis.Zoom;

    [JsonPropertyName("positiveDirection")]
    public bool PositiveDirection { get; init; } = true;

    /// <summary>The move's speed; its sign comes from <see cref="PositiveDirection"/>.</summary>
    [JsonPropertyName("speed")]
    public double Speed { get; init; } = 0.2;

    /// <summary>How long a crawl, hold or lens move runs.</summary>
    [JsonPropertyName("seconds")]
    public double Seconds { get; init; } = 10.0;

    [JsonPropertyName("preRollSeconds")]
    public double PreRollSeconds { get; init; }

    [JsonPropertyName("dwellSeconds")]
    public double DwellSeconds { get; init; }

    [JsonPropertyName("returnsToStart")]
    public bool ReturnsToStart { get; init; }

    /// <summary>
    /// When null, a crawl or hold starts from the current position instead of moving to a preset
    /// first.
    /// </summary>
    [JsonPropertyName("startPreset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StartPreset { get; init; }

    /// <summary>
    /// When set, a crawl or hold adds one settle after its run.
    /// </summary>
    [JsonPropertyName("endPreset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EndPreset { get; init; }

    /// <summary>
    /// Only true makes a traverse start from the current position. Null or false prepare at
    /// FromPreset.
    /// </summary>
    [JsonPropertyName("traverseStartsWhereItIs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? TraverseStartsWhereItIs { get; init; }

    [JsonPropertyName("focusMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MovementFocusMode? FocusMode { get; init; }

    [JsonPropertyName("whiteBalance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MovementWhiteBalanceMode? WhiteBalance { get; init; }

    [JsonPropertyName("exposure")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MovementExposureMode? Exposure { get; init; }

    [JsonPropertyName("dollyMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DollyZoomMode? DollyMode { get; init; }

    [JsonPropertyName("dollyDirection")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DollyZoomDirection? DollyDirection { get; init; }

    [JsonPropertyName("dollyStrength")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DollyStrength { get; init; }

    [JsonPropertyName("recallsFromCurrent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RecallsFromCurrent { get; init; }

    [JsonPropertyName("punchFactor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PunchFactor { get; init; }

    [JsonPropertyName("punchSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? PunchSeconds { get; init; }

    [JsonPropertyName("runsWith")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MovementRunsWith? RunsWith { get; init; }

    [JsonPropertyName("breathes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Breathes { get; init; }

    [JsonPropertyName("breathCycles")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? BreathCycles { get; init; }

    [JsonPropertyName("slowestSpeed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SlowestSpeed { get; init; }

    [JsonPropertyName("isBuiltIn")]
    public bool IsBuiltIn { get; init; } = true;

    // -----------------------------------------------------------------------------------------
    // Resolved values

    /// <summary>A recall that punches in from wherever the camera is.</summary>
    [JsonIgnore]
    public bool IsPunchFromCurrent => Shape == MovementShape.Recall && (RecallsFromCurrent ?? false);

    /// <summary>
    /// These resolved punch values show as fields only for a recall that punches from the current
    /// position.
    /// </summary>
    [JsonIgnore]
    public double ResolvedPunchFactor => PunchFactor ?? DefaultPunchFactor;

    [JsonIgnore]
    public double ResolvedPunchSeconds => PunchSeconds ?? DefaultPunchSeconds;

    /// <summary>A crawl at the slowest speed; unset, only the built-in breathing push is.</summary>
    [JsonIgnore]
    public bool ResolvedSlowest => Shape == MovementShape.Crawl && (SlowestSpeed ?? Id == "breathing_push");

    /// <summary>A crawl that breathes in and out; unset, only the built-in breathing push does.</summary>
    [JsonIgnore]
    public bool ResolvedBreathes => Shape == MovementShape.Crawl && (Breathes ?? Id == "breathing_push");

    /// <summary>
    /// An unset count uses 3, and out-of-range counts are clamped, so 0 becomes 1 and 80 becomes
    /// 50.
    /// </summary>
    [JsonIgnore]
    public int ResolvedBreathCycles => Math.Clamp(BreathCycles ?? DefaultBreathCycles, MinBreathCycles, MaxBreathCycles);

    /// <summary>
    /// Only a push-pull shows the RunsWith field.
    /// </summary>
    [JsonIgnore]
    public bool IsPushPull => Shape == MovementShape.Crawl && Axis == MovementAxis.Zoom;

    /// <summary>
    /// When unset, this takes the enum's default member.
    /// </summary>
    [JsonIgnore]
    public DollyZoomMode ResolvedDollyMode => DollyMode ?? default;

    [JsonIgnore]
    public DollyZoomDirection ResolvedDollyDirection => DollyDirection ?? default;

    [JsonIgnore]
    public double SignedSpeed => PositiveDirection ? Speed : -Speed;

    /// <summary>The editable fields of this shape that apply to this movement.</summary>
    [JsonIgnore]
    public IReadOnlyList<MovementField> VisibleFields => MovementEnumInfo.EditableFields(Shape)
        .Where(f => f switch
        {
            MovementField.PunchAmount or MovementField.PunchSeconds => IsPunchFromCurrent,
            MovementField.RunsWith => IsPushPull,
            _ => true
        })
        .ToList();

    /// <summary>The zero-based preset index behind a camera slot number.</summary>
    public static int PresetIndex(int slotNumber) => Math.Max(0, slotNumber - 1);

    /// <summary>The camera's slot number for a preset index — the reverse of <see cref="PresetIndex"/>.</summary>
    public static int SlotNumber(int index) => index + 1;

    /// <summary>The preset behind <see cref="TargetPreset"/>, for the recall it drives.</summary>
    [JsonIgnore]
    public int TargetPresetIndex => PresetIndex(TargetPreset);

    /// <summary>The presets behind the from/to traverse bounds.</summary>
    [JsonIgnore]
    public int FromPresetIndex => PresetIndex(FromPreset);

    /// <summary>
    /// Slot numbers of 0 or less map to index 0.
    /// </summary>
    [JsonIgnore]
    public int ToPresetIndex => PresetIndex(ToPreset);

    /// <summary>The presets behind the crawl's bounds, when it has any.</summary>
    [JsonIgnore]
    public int? StartPresetIndex => StartPreset is { } s ? PresetIndex(s) : null;

    [JsonIgnore]
    public int? EndPresetIndex => EndPreset is { } e ? PresetIndex(e) : null;

    /// <summary>The preset the camera is brought to before the move, or null when it starts where it is.</summary>
    [JsonIgnore]
    public int? PreparationPresetIndex => Shape switch
    {
        MovementShape.Traverse => TraverseStartsWhereItIs == true ? null : FromPresetIndex,
        MovementShape.Crawl or MovementShape.Hold => StartPresetIndex,
        _ => null
    };

    /// <summary>
    /// This is always true for recalls, dolly zooms and crash zooms, since they have no preparation
    /// preset.
    /// </summary>
    [JsonIgnore]
    public bool StartsFromCurrentPosition => PreparationPresetIndex is null;

    /// <summary>Every movement can run now, armed, or on cue.</summary>
    [JsonIgnore]
    public IReadOnlyList<MovementTiming> SupportedTimings =>
        [MovementTiming.Now, MovementTiming.Armed, MovementTiming.OnCue];

    /// <summary>
    /// When off-air preparation is needed, a settle of 2 with a pre-roll of 1 gives 3. Otherwise it
    /// gives 0.
    /// </summary>
    public double PreparationSeconds(double settleSeconds) =>
        NeedsOffAirPreparation ? settleSeconds + PreRollSeconds : 0;

    /// <summary>How long the move runs once it is on air.</summary>
    [JsonIgnore]
    public double PerformanceSeconds => Shape switch
    {
        MovementShape.Recall => 2.0,
        MovementShape.Crawl or MovementShape.Hold
            or MovementShape.DollyZoom or MovementShape.CrashZoom => Seconds,
        _ => 3.0 + DwellSeconds + (ReturnsToStart ? 2.5 : 0)
    };

    /// <summary>The time a trim changes, or null where the move cannot be trimmed.</summary>
    [JsonIgnore]
    public double? TrimmableSeconds => Shape switch
    {
        MovementShape.Crawl or MovementShape.Hold or MovementShape.DollyZoom => Seconds,
        MovementShape.CrashZoom => null,
        _ => DwellSeconds
    };

    public CameraMovement Trimmed(double? newSeconds)
    {
        // A null trim means nothing was chosen, so the same instance is returned.
        if (newSeconds is not { } seconds)
            return this;

        // This switch must match TrimmableSeconds. Crawl, hold and dolly trim their run time, a
        // crash zoom ignores trims, and every other shape trims its dwell.
        return Shape switch
        {
            MovementShape.Crawl or MovementShape.Hold or MovementShape.DollyZoom => this with { Seconds = seconds },
            MovementShape.CrashZoom => this,
            _ => this with { DwellSeconds = seconds }
        };
    }

    /// <summary>
    /// Pins the endpoints a dragged lane chose: the timeline plots what the lane
    /// actually plays; this is the seam through which the plot still reaches the
    /// camera. An untouched movement keeps the presets the author wrote down.
    /// </summary>
    public CameraMovement Applying(CameraMovementEndpoints endpoints)
    {
        // A free endpoint means no slot is pinned. Each shape reads that differently below.
        static int? Slot(MovementEndpoint e) => e.IsFree ? null : e.Slot;

        // With no endpoints at all, the same instance comes back.
        if (endpoints is null)
            return this;

        // Start is applied before end, and each step copies the record, so the caller's instance
        // is never changed.
        var result = this;
        if (endpoints.Start is { } start)
        {
            switch (Shape)
            {
                case MovementShape.Traverse:
                    // Pinning a start slot clears TraverseStartsWhereItIs, so
                    // PreparationPresetIndex goes back to FromPreset. A free start makes the
                    // traverse begin from the current position instead.
                    result = Slot(start) is { } from
                        ? result with { FromPreset = from, TraverseStartsWhereItIs = null }
                        : result with { TraverseStartsWhereItIs = true };
                    break;
                case MovementShape.Crawl:
                case MovementShape.Hold:
                    // A free start clears StartPreset, so the crawl or hold starts where the
                    // camera is.
                    result = result with { StartPreset = Slot(start) };
                    break;
            }
        }

        if (endpoints.End is { } end)
        {
            switch (Shape)
            {
                case MovementShape.Traverse:
                    // A free end leaves ToPreset as it was, because a traverse always needs a
                    // destination.
                    if (Slot(end) is { } to)
                        result = result with { ToPreset = to };
                    break;
                case MovementShape.Recall:
                    // A free end leaves the recall's target unchanged. A recall's start is not
                    // editable, so the start switch has no recall case.
                    if (Slot(end) is { } target)
                        result = result with { TargetPreset = target };
                    break;
                case MovementShape.Crawl:
                case MovementShape.Hold:
                    // Unlike a traverse, a free end here clears EndPreset, which also drops the
                    // post-move settle from Duration.
                    result = result with { EndPreset = Slot(end) };
                    break;
            }
        }

        return result;
    }

    public static double Duration(CameraMovement m, double settleSeconds)
    {
        // Prep counts whenever a preparation preset exists, so a traverse set to start where it
        // is, or a crawl or hold with no start preset, adds no settle or pre-roll.
        var prep = m.PreparationPresetIndex is not null ? settleSeconds + m.PreRollSeconds : 0;
        // Only a crawl or hold can have an end preset, and reaching it costs one more settle after
        // the move.
        var post = m.EndPresetIndex is not null ? settleSeconds : 0;
        // Each shape adds its own parts, with a settle of 2 as the example. A breathing crawl of
        // 10 seconds with 3 cycles runs 10 × 6 = 60, plus prep and post. A punch recall with no
        // dwell takes 0.6. A returning traverse with dwell 1, prep from a preset and no pre-roll
        // takes 2 + 1 + 2 + 2 = 7.
        return m.Shape switch
        {
            // A recall is its move plus its dwell; a punch's move takes its own punch time
            // rather than the settle.
            MovementShape.Recall => (m.IsPunchFromCurrent ? m.ResolvedPunchSeconds : settleSeconds)
                + m.DwellSeconds + prep + post,
            // A hold is its move and wherever it is then left: there is nothing to come back to.
            MovementShape.Hold => m.Seconds + prep + post,
            MovementShape.Crawl => m.Seconds
                * (m.ResolvedBreathes ? m.ResolvedBreathCycles * 2 : 1) + prep + post,
            // A dolly or crash completes when its bounded lens move finishes.
            MovementShape.DollyZoom or MovementShape.CrashZoom => m.Seconds,
            _ => settleSeconds + m.DwellSeconds
                + (m.ReturnsToStart ? settleSeconds : 0) + prep + post
        };
    }

    /// <summary>
    /// The module that gates a movement. <c>null</c> where the move belongs to the base set.
    /// </summary>
    public static PtzFeatureModule? LockingModule(CameraMovement m) => m.Shape == MovementShape.CrashZoom
        ? PtzFeatureModule.CreatorEffects
        : m.Pack switch
        {
            MovementPack.Base => null,
            MovementPack.Church => PtzFeatureModule.Ministry,
            MovementPack.Creators => PtzFeatureModule.CreatorEffects,
            _ => PtzFeatureModule.CinematicMotion
        };

    /// <summary>
    /// The sentence shown when the module behind a move is not unlocked, or null when it is
    /// playable. A ministry move is also playable when the creator effects are unlocked.
    /// </summary>
    public static string? PackLockReason(CameraMovement m, IPtzModuleGate gate)
    {
        // No locking module means a base-set move, which always plays.
        if (LockingModule(m) is not { } pack || gate.IsUnlocked(pack))
            return null;

        // Unlocking the creator effects also unlocks ministry moves, but not the other way round.
        if (pack == PtzFeatureModule.Ministry && gate.IsUnlocked(PtzFeatureModule.CreatorEffects))
            return null;

        // Any module other than cinematic motion or ministry falls through to the Creators Pack
        // wording.
        return pack switch
        {
            PtzFeatureModule.CinematicMotion => m.Name + " is part of the Movie Pack.",
            PtzFeatureModule.Ministry => m.Name + " is part of the Ministry Pack.",
            _ => m.Name + " is part of the Creators Pack."
        };
    }
}
