namespace PelvaLia.Core.Sports;

/// <summary>Who called a review: a team (by its side) or the officials.</summary>
public sealed record PlayReviewCaller(ScoreSide? Side)
{
    public static PlayReviewCaller Team(ScoreSide side) => new(side);

    public static PlayReviewCaller Official { get; } = new((ScoreSide?)null);

    public bool IsOfficial => Side is null;

    /// <summary>The caller as the companion and control API spell it.</summary>
    public string Wire => Side switch
    {
        ScoreSide.First => "first",
        ScoreSide.Second => "second",
        _ => "official",
    };
}

/// <summary>
/// One ruling a review can end with: its title and what it does to the call. The built-in ones
/// are made fresh on each read, so editing a custom list never changes them.
/// </summary>
public sealed class PlayReviewRuling : ITolerant
{
    public PlayReviewRuling() { }

    public PlayReviewRuling(string id, string title, PlayReviewOutcome outcome)
    {
        Id = id;
        Title = title;
        Outcome = outcome;
    }

    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    public PlayReviewOutcome Outcome { get; set; }

    public static PlayReviewRuling CallStands => new("callStands", Localization.L10n.Get("Call Stands"), PlayReviewOutcome.Upheld);
    public static PlayReviewRuling CallConfirmed => new("callConfirmed", Localization.L10n.Get("Call Confirmed"), PlayReviewOutcome.Upheld);
    public static PlayReviewRuling CallOverturned => new("callOverturned", Localization.L10n.Get("Call Overturned"), PlayReviewOutcome.Overturned);
    public static PlayReviewRuling DecisionStands => new("decisionStands", Localization.L10n.Get("Decision Stands"), PlayReviewOutcome.Upheld);
    public static PlayReviewRuling DecisionOverturned => new("decisionOverturned", Localization.L10n.Get("Decision Overturned"), PlayReviewOutcome.Overturned);
}
