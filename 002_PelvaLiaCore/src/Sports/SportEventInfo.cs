namespace PelvaLia.Core.Sports;

/// <summary>
/// Per-sport and per-shape choices for labels and defaults, each passed through L10n for display.
/// </summary>
public static class SportEventInfo {
    /// <summary>
    /// Any shape other than HeadToHead or Field is labelled Tournament.
    /// </summary>
    public static string DisplayName(this SportEventShape s) => s switch {
        SportEventShape.HeadToHead => PelvaLia.Core.Localization.L10n.Get("Head-to-Head"),
        SportEventShape.Field => PelvaLia.Core.Localization.L10n.Get("Field"),
        _ => PelvaLia.Core.Localization.L10n.Get("Tournament"),
    };

    /// <summary>The shape a sport's events default to until the operator picks one.</summary>
    public static SportEventShape DefaultEventShape(this SportKind s) =>
        s is SportKind.Swimming or SportKind.Track or SportKind.Golf ? SportEventShape.Field : SportEventShape.HeadToHead;

    /// <summary>The shapes a sport's events can be run in.</summary>
    public static IReadOnlyList<SportEventShape> EventShapes(this SportKind s) => s switch {
        SportKind.Swimming or SportKind.Track => [SportEventShape.HeadToHead, SportEventShape.Field],
        SportKind.Golf => [SportEventShape.Field],
        SportKind.Fencing or SportKind.Wrestling or SportKind.Fighting => [SportEventShape.HeadToHead, SportEventShape.Tournament],
        _ => [SportEventShape.HeadToHead],
    };

    /// <summary>Whether a sport's fields of play are scored one hole at a time (every golfer doing the
    /// same hole at once) rather than all in one round.</summary>
    public static bool IsHoleByHole(this SportKind s) => s == SportKind.Golf;

    /// <summary>What a sport's competitors are called, for a heat sheet or a scoreboard.</summary>
    public static string CompetitorNoun(this SportKind s) => PelvaLia.Core.Localization.L10n.Get(
        s switch { SportKind.Fencing => "fencer", SportKind.Wrestling => "wrestler", SportKind.Swimming => "swimmer", SportKind.Golf => "player", SportKind.Track => "runner", _ => "competitor" });

    /// <summary>
    /// Fencing uses a strip and wrestling a mat. Every other sport, including ones with no bouts,
    /// falls back to "Ring".
    /// </summary>
    public static string BoutPlaceName(this SportKind s) => PelvaLia.Core.Localization.L10n.Get(
        s switch { SportKind.Fencing => "Strip", SportKind.Wrestling => "Mat", _ => "Ring" });
}
