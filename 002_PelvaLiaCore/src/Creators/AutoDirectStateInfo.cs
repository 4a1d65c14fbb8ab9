/*
 * Extension helpers that turn an AutoDirectState into a lowercase storage string, a localized
 * title and a numeric rank, and turn stored text back into a state.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Creators;

public static class AutoDirectStateInfo
{
    public static string Raw(this AutoDirectState s) => s.ToString().ToLowerInvariant();

    /// <summary>
    /// Null or unrecognised text gives null instead of throwing; matching ignores case, so text
    /// produced by Raw round-trips.
    /// </summary>
    public static AutoDirectState? Parse(string? raw) =>
        Enum.TryParse<AutoDirectState>(raw, ignoreCase: true, out var v) ? v : null;

    /// <summary>
    /// Show and any state not listed fall through to "Show and Tell".
    /// </summary>
    public static string Title(this AutoDirectState s) => s switch
    {
        AutoDirectState.Talking => L10n.Get("Talking"),
        AutoDirectState.Demo => L10n.Get("Demo"),
        AutoDirectState.Video => L10n.Get("Video Playing"),
        AutoDirectState.Slides => L10n.Get("Slides"),
        AutoDirectState.Reading => L10n.Get("Reading"),
        AutoDirectState.Away => L10n.Get("Away"),
        _ => L10n.Get("Show and Tell"),
    };

    /// <summary>
    /// Larger numbers rank higher: Show is 7, and Away, like any state not listed, gets 1.
    /// </summary>
    public static int Priority(this AutoDirectState s) => s switch
    {
        AutoDirectState.Show => 7,
        AutoDirectState.Video => 6,
        AutoDirectState.Demo => 5,
        AutoDirectState.Slides => 4,
        AutoDirectState.Reading => 3,
        AutoDirectState.Talking => 2,
        _ => 1,
    };
}
