using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// A player graphic, addressed the way an announcer would say it: "lower third home sixteen",
/// "head to head sixteen versus twenty-three", "coach away one", "official two".
/// </summary>
/// <remarks>
/// <para>
/// A number gets read instead of a name because during a fast-moving match the operator cannot
/// always find the name, especially for the away team. A number is never misspelled and never
/// needs translation.
/// </para>
/// <para>
/// Fields are used per kind: a lower third uses Side and Number; a reveal uses Side and Number;
/// a head to head uses Number and Second; coach and official use Index and, for a coach, Side.
/// </para>
/// </remarks>
public sealed record PlayerGraphicRequest(
    PlayerGraphicKind Kind,
    ScoreSide? Side = null,
    string Number = "",
    int Index = 0,
    string Second = "")
{
    public static readonly PlayerGraphicRequest TeamsHeadToHead =
        new(PlayerGraphicKind.TeamsHeadToHead);

    public static readonly PlayerGraphicRequest BoxScore =
        new(PlayerGraphicKind.BoxScore);

    public static PlayerGraphicRequest LowerThird(ScoreSide? side, string number) =>
        new(PlayerGraphicKind.LowerThird, side, number);

    public static PlayerGraphicRequest Reveal(ScoreSide? side, string number) =>
        new(PlayerGraphicKind.Reveal, side, number);

    public static PlayerGraphicRequest Coach(ScoreSide? side, int index) =>
        new(PlayerGraphicKind.Coach, side, Index: index);

    public static PlayerGraphicRequest Official(int index) =>
        new(PlayerGraphicKind.Official, Index: index);

    public static PlayerGraphicRequest PlayersHeadToHead(string first, string second) =>
        new(PlayerGraphicKind.PlayersHeadToHead, Number: first, Second: second);

    public bool IsFullScreen => Kind is not (PlayerGraphicKind.LowerThird or PlayerGraphicKind.Coach
        or PlayerGraphicKind.Official);

    /// <summary>
    /// Parses `L16`, `HL16`, `LA16`, `R23`, `CH1`, `AC2`, `O1`, `VS`, `VS16-23`, `BOX`, ignoring case and spaces.
    /// Returns null for anything else, which the caller shows as an error rather than guessing.
    /// </summary>
    public static PlayerGraphicRequest? Parse(string raw)
    {
        // Case and spaces are dropped first, so "hl 16" and "HL16" parse alike.
        var code = new string(raw.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (code.Length == 0) return null;
        if (code == "BOX") return PlayerGraphicRequest.BoxScore;

        // A bare letter such as "L" fails, because at least one character is required.
        static bool AllNumbers(string s) => s.Length > 0 && s.All(char.IsNumber);

        // This must run before the general path, where "VS16-23" would take 'V' as the letter and
        // return null.
        if (code.StartsWith("VS", StringComparison.Ordinal))
        {
            var rest = code[2..];
            if (rest.Length == 0) return TeamsHeadToHead;
            var pair = rest.Split('-');
            // It needs exactly two numbers, so "VS16" and "VS1-2-3" return null.
            return pair.Length == 2 && pair.All(AllNumbers)
                ? PlayersHeadToHead(pair[0], pair[1]) : null;
        }

        var s = code;
        ScoreSide? side = null;
        // A leading side letter counts only before L, R or C, so "HO1" returns null. V is read as
        // Away.
        if (s.Length > 1 && "HAV".Contains(s[0]) && "LRC".Contains(s[1]))
        { side = s[0] == 'H' ? ScoreSide.First : ScoreSide.Second; s = s[1..]; }

        var letter = s[0];
        var rest2 = s[1..];
        // A trailing side letter ("LA16") is taken only when there was no leading one, so "HLA16"
        // returns null.
        if (side is null && rest2.Length > 0 && "HAV".Contains(rest2[0]))
        { side = rest2[0] == 'H' ? ScoreSide.First : ScoreSide.Second; rest2 = rest2[1..]; }
        // The number stays a string, so "07" is passed on as typed, not as 7.
        if (!AllNumbers(rest2)) return null;

        // Coach and official need an index of at least 1. An official takes no side, so "OH1"
        // returns null.
        return letter switch
        {
            'L' => PlayerGraphicRequest.LowerThird(side, rest2),
            'R' => PlayerGraphicRequest.Reveal(side, rest2),
            'C' => int.TryParse(rest2, out var i) && i >= 1 ? PlayerGraphicRequest.Coach(side, i) : null,
            'O' => side is null && int.TryParse(rest2, out var o) && o >= 1 ? PlayerGraphicRequest.Official(o) : null,
            _ => null,
        };
    }

    public static string NotACode(string raw) =>
        L10n.Get("“%@” is not a graphic code", new object[] { raw });
}

/// <summary>
/// Finds the player an operator meant, without being told which side.
/// </summary>
/// <remarks>
/// An announcer calling "sixteen" has one player in mind, not a home and an away version of
/// them. This looks at the active team first and falls back to the other, so the operator
/// only says which side it is when both teams wear the same number.
/// </remarks>
public static class PlayerLookup
{
    /// <summary>Returns who wears the number, and which side they are on.</summary>
    public static (ScoreSide Side, SportsPlayer Player)? Resolve(
        string number, ScoreSide? side, ScoreSide active, SportsTeam first, SportsTeam second)
    {
        // Home maps to first, and every other side maps to second.
        SportsTeam Take(ScoreSide s) => s == ScoreSide.First ? first : second;

        if (side is { } given)
        {
            // A named side is searched alone, with no fallback to the other team.
            var wearing = Take(given)?.PlayersWearing(number).FirstOrDefault();
            return wearing is null ? null : (given, wearing);
        }

        var preferred = active == ScoreSide.First ? ScoreSide.Second : ScoreSide.First;

        // When both teams wear the number, the active side wins.
        var first_ = Take(active)?.PlayersWearing(number).FirstOrDefault();
        if (first_ is not null) return (active, first_);

        var second_ = Take(preferred)?.PlayersWearing(number).FirstOrDefault();
        return second_ is not null ? (preferred, second_) : null;
    }
}
