namespace PelvaLia.Core.Guests;

using PelvaLia.Core.Compositing;

/// <summary>
/// A section's backdrop. Media is a reference (Boundaries 5) resolved at compose time; the
/// document never carries bytes. This mirrors `PelvaLia.Core.Scenes.GuestBackgroundElement`
/// rather than referencing it, so the guest composite stays Core with no scene dependency.
/// </summary>
public sealed record GuestStageBackground(
    GuestBackgroundKind Kind,
    double Red = 0, double Green = 0, double Blue = 0,
    Guid? MediaId = null)
{
    /// <summary>
    /// Only Image and Video count as media. The colour channels play no part in this check.
    /// </summary>
    public bool IsMedia => Kind is GuestBackgroundKind.Image or GuestBackgroundKind.Video;

    /// <summary>The recommended default: nothing between the guests and what is behind them.</summary>
    public static readonly GuestStageBackground Transparent =
        new(GuestBackgroundKind.Transparent);
}

/// <summary>A border colour, 0 to 1 per channel.</summary>
public sealed record GuestBorderColour(double Red, double Green, double Blue, double Alpha = 1)
{
    // One state, one colour. A controller may set its own, but the defaults are the whole design.
    public static readonly GuestBorderColour Speaking = new(0.20, 0.85, 0.45);
    public static readonly GuestBorderColour CoSpeaking = new(0.30, 0.62, 1.00);
    public static readonly GuestBorderColour Waiting = new(0.55, 0.57, 0.68);
    public static readonly GuestBorderColour Overflow = new(0.42, 0.44, 0.54);
}

/// <summary>
/// This is a mutable class rather than a record, so assigning an existing style shares it between
/// owners.
/// </summary>
public sealed class GuestBorderStyle
{
    public GuestBorderColour Speaking { get; set; } = GuestBorderColour.Speaking;
    public GuestBorderColour CoSpeaking { get; set; } = GuestBorderColour.CoSpeaking;
    public GuestBorderColour Waiting { get; set; } = GuestBorderColour.Waiting;
    public GuestBorderColour Overflow { get; set; } = GuestBorderColour.Overflow;

    /// <summary>
    /// Ring width for a main cell, as a fraction of the canvas shortest edge. A viewer parking
    /// their eye on the canvas has to find this: it is the entire feedback the watching side gets.
    /// </summary>
    public double FeaturedWidthFraction { get; set; } = 0.006;
    public double WaitingWidthFraction { get; set; } = 0.004;

    /// <summary>
    /// Matches the active-speaker ring so the overlay and the layout agree about who is speaking.
    /// </summary>
    public GuestBorderAnimation Animation { get; set; } = GuestBorderAnimation.Pulse;
    public double AnimationCycleSeconds { get; set; } = 2.4;

    /// <summary>
    /// Any role outside the three named ones falls through to the overflow colour.
    /// </summary>
    public GuestBorderColour Colour(GuestTileRole role) => role switch
    {
        GuestTileRole.Speaking => Speaking,
        GuestTileRole.CoSpeaking => CoSpeaking,
        GuestTileRole.Waiting => Waiting,
        _ => Overflow,
    };

    /// <summary>
    /// Only Speaking and CoSpeaking get the featured width; Waiting and Overflow share the thinner
    /// one. On a 1080-pixel shortest edge that is 6.48 pixels against 4.32.
    /// </summary>
    public double WidthFraction(GuestTileRole role) =>
        role is GuestTileRole.Speaking or GuestTileRole.CoSpeaking
            ? FeaturedWidthFraction
            : WaitingWidthFraction;
}

public sealed class GuestStageOptions
{
    /// <summary>Null means the template's natural value. A stored field cannot tell "default",
    /// so these are nullable.</summary>
    public GuestTileShape? FeaturedShapeOverride { get; set; }
    public GuestTileShape? WaitingShapeOverride { get; set; }
    public GuestStageEdge? WaitingEdgeOverride { get; set; }
    public int? FeaturedCountOverride { get; set; }

    /// <summary>
    /// Soonest for a speaker already on the stage beats the longest waiting. The lead under 3s
    /// is invisible, so alternation holds them.
    /// </summary>
    public double SpeakerHoldSeconds { get; set; } = 1.8;

    /// <summary>
    /// How long a participant must be speaking before they take the stage from one who is not. The
    /// room's start-speaking hold, which the studio's video participants already have. Null means
    /// 0.3s; zero is immediate, as it was before this existed.
    /// </summary>
    public double? SpeechStartSustainSetting { get; set; }

    /// <summary>
    /// Unset resolves to 0.3 seconds, while an explicit 0 stays 0. That is why the stored setting
    /// is nullable and separate from this value.
    /// </summary>
    public double SpeechStartSustainSeconds => SpeechStartSustainSetting ?? 0.3;

    /// <summary>
    /// The speaker finishing a phrase beats moving them. Instant does not mean its opposite: it means
    /// the attention window reopens the moment the stage changes, and resets each cut it makes.
    /// </summary>
    public bool? WaitsForSpeakerToFinishSetting { get; set; }

    /// <summary>
    /// Unset resolves to waiting for the speaker to finish.
    /// </summary>
    public bool WaitsForSpeakerToFinish => WaitsForSpeakerToFinishSetting ?? true;

    public int? MaximumWaitingShown { get; set; }

    public GuestStageTemplate Template { get; set; } = GuestStageTemplate.BroadcastRibbon;
    /// <summary>
    /// Sharing the static Transparent instance is harmless because the record is immutable.
    /// </summary>
    public GuestStageBackground Background { get; set; } = GuestStageBackground.Transparent;
    /// <summary>
    /// Each options instance builds its own style, so editing one section's border leaves every
    /// other section's border unchanged.
    /// </summary>
    public GuestBorderStyle Border { get; set; } = new();

    public double MarginFraction { get; set; } = 0.035;
    public double GutterFraction { get; set; } = 0.018;
    public double MinimumTileHeightFraction { get; set; } = 0.085;
    public double WaitingRelativeHeight { get; set; } = 0.55;

    public GuestTileShape FeaturedShape(GuestStageTemplate t) =>
        FeaturedShapeOverride ?? GuestStageNames.DefaultFeaturedShape(t);

    public GuestTileShape WaitingShape(GuestStageTemplate t) =>
        WaitingShapeOverride ?? GuestStageNames.DefaultWaitingShape(t);

    public GuestStageEdge WaitingEdge(GuestStageTemplate t) =>
        WaitingEdgeOverride ?? GuestStageNames.DefaultWaitingEdge(t);

    /// <summary>
    /// The template maximum is applied first and the floor of 1 last, so a stage always features at
    /// least one tile. An override of 0 gives 1, and an override of 9 against a maximum of 4 gives
    /// 4.
    /// </summary>
    public int FeaturedCount(GuestStageTemplate t) =>
        Math.Max(1, Math.Min(GuestStageNames.MaximumFeaturedCount(t),
            FeaturedCountOverride ?? GuestStageNames.DefaultFeaturedCount(t)));
}

/// <summary>
/// One slot, after ranking. Deliberately not the transport's RemoteParticipant: the stage must be
/// testable without a session, and the seam in GuestStageController is the only place the two meet.
/// </summary>
public sealed record GuestStageParticipant(Guid Id)
{
    /// <summary>
    /// Defaults to an empty string so a label never receives null.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Positive infinity means never heard, so IsSpeaking is false until the caller reports zero or
    /// less.
    /// </summary>
    public double SecondsSinceSpoke { get; init; } = double.PositiveInfinity;
    public bool IsAnchor { get; init; }

    /// <summary>
    /// Distinct from wanting to be heard: raising a hand without speaking must not take the stage.
    /// The caller computes this from its VAD, not the transport's MicrophoneOpen.
    /// </summary>
    public bool IsSpeaking => SecondsSinceSpoke <= 0;
}

public sealed record GuestStagePlacement(
    Guid? ParticipantId,
    RectD Rect,
    GuestTileShape Shape,
    GuestTileRole Role)
{
    /// <summary>
    /// Stable overflow identity. Must not be Guid.Empty: Scene.ContentRect treats that as
    /// "all content", which would stretch the cell across the whole canvas.
    /// </summary>
    public static readonly Guid OverflowCellId = Guid.Parse("00000000-0000-0000-0000-00000000F10F");

    /// <summary>
    /// A null ParticipantId marks the overflow cell, so every overflow placement resolves to the
    /// same fixed id rather than to Guid.Empty.
    /// </summary>
    public Guid Id => ParticipantId ?? OverflowCellId;

    /// <summary>Higher draws on top. The speaker is the only cell at 1.</summary>
    public int ZIndex { get; init; }

    /// <summary>The overflow cell represents several people. Carried here, not re-derived.</summary>
    public int Represents { get; init; } = 1;
}

public sealed class GuestStageLayout
{
    public List<GuestStagePlacement> Placements { get; set; } = new();

    /// <summary>
    /// Speaker first, co-speakers after, each still in rank order. For the caller and the tests;
    /// the order of Placements stays what it always was.
    /// </summary>
    public IEnumerable<GuestStagePlacement> Featured =>
        Placements.Where(p => p.Role is GuestTileRole.Speaking or GuestTileRole.CoSpeaking);

    public IEnumerable<GuestStagePlacement> Waiting =>
        Placements.Where(p => p.Role == GuestTileRole.Waiting);

    /// <summary>
    /// Only the first overflow placement is returned if more than one is present.
    /// </summary>
    public GuestStagePlacement? Overflow =>
        Placements.FirstOrDefault(p => p.Role == GuestTileRole.Overflow);

    /// <summary>
    /// This count is set by whoever builds the layout; it is not computed from Placements here.
    /// </summary>
    public int OverflowCount { get; set; }
}

public sealed class GuestStageSection
{
    public List<Guid> SlotIds { get; set; } = new();
    public GuestStageOptions Options { get; set; } = new();
    public bool ShowsNameLabels { get; set; } = true;

    /// <summary>
    /// One edge only, because the same edges back MoveParticipant and SwapParticipants and one
    /// edge cannot carry a different relation per section. Null resolves to the highest-ZIndex
    /// enabled section: the one drawn last, the one on the viewer's attention. Only needed where
    /// a lower section overlaps a higher one; disjoint frames ignore it.
    /// </summary>
    public Guid? AnchorSlotId { get; set; }

    /// <summary>
    /// Fraction of the content rect, not of the scene canvas. Null means the whole rect.
    /// Nullable rather than defaulted to a centred half: a zero-filled RectD would mean an
    /// empty section, and "absent" is the answer that must keep old documents identical.
    /// </summary>
    public RectD? FrameFraction { get; set; }

    public int ZIndex { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Emptiness looks only at the slots. A disabled section that still holds slots is not empty.
    /// </summary>
    public bool IsEmpty => SlotIds.Count == 0;
}
