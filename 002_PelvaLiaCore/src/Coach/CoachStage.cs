using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Coach;

/// <summary>
/// The coach's flow: an offer, a goal picker, a lesson per chapter of
/// <see cref="CoachCatalog"/>, and a finish page. <see cref="Raw"/> is the persistence
/// form that <see cref="Parse"/> reads back.
/// </summary>
public sealed record CoachStage(CoachStageKind Kind, string? Chapter = null)
{
    /// <summary>
    /// Parse returns these same instances for "offer", "goal" and "finish".
    /// </summary>
    public static readonly CoachStage Offer = new(CoachStageKind.Offer);
    public static readonly CoachStage Goal = new(CoachStageKind.Goal);
    public static readonly CoachStage Finish = new(CoachStageKind.Finish);

    /// <summary>
    /// This does not check the id against the catalog. Parse does.
    /// </summary>
    public static CoachStage ChapterOf(string id) => new(CoachStageKind.Chapter, id);

    /// <summary>
    /// For example, ChapterOf("scripture") gives "chapter:scripture" and Offer gives "offer".
    /// </summary>
    public string Raw => Kind == CoachStageKind.Chapter ? "chapter:" + Chapter : Kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Matching is case-sensitive. s[8..] drops the 8-character "chapter:" prefix. A chapter id no
    /// longer in the catalog, null, or any other string gives null.
    /// </summary>
    public static CoachStage? Parse(string? raw) => raw switch
    {
        "offer" => Offer,
        "goal" => Goal,
        "finish" => Finish,
        var s when s is not null && s.StartsWith("chapter:", StringComparison.Ordinal)
            && CoachCatalog.Exists(s[8..]) => ChapterOf(s[8..]),
        _ => null,
    };

    /// <summary>The badge's title while at this step.</summary>
    public string Title => Kind switch
    {
        CoachStageKind.Offer => L10n.Get("Would you like to learn about PelvaLia?"),
        CoachStageKind.Goal => L10n.Get("What are you preparing today?"),
        CoachStageKind.Finish => L10n.Get("You're ready"),
        _ => CoachCatalog.Title(Chapter!),
    };
}
