/*
 * Extension helpers give each AutoSwitcherSelectionMode a stored string, a display name and a
 * description, and Parse reverses Raw. Raw and Parse fall back to EqualProbability, while
 * DisplayName and Description fall back to the InverseWeighting text.
 */
using PelvaLia.Core.Models;

namespace PelvaLia.Core.AutoSwitcher;

public static class AutoSwitcherSelectionModeInfo
{
    public static string Raw(this AutoSwitcherSelectionMode m) => m switch
    {
        AutoSwitcherSelectionMode.WeightedByPercentage => "weightedByPercentage",
        AutoSwitcherSelectionMode.InverseWeighting => "inverseWeighting",
        _ => "equalProbability",
    };

    /// <summary>
    /// Exact, case-sensitive match, so any other string, including a display name, parses as
    /// EqualProbability.
    /// </summary>
    public static AutoSwitcherSelectionMode Parse(string raw) => raw switch
    {
        "weightedByPercentage" => AutoSwitcherSelectionMode.WeightedByPercentage,
        "inverseWeighting" => AutoSwitcherSelectionMode.InverseWeighting,
        _ => AutoSwitcherSelectionMode.EqualProbability,
    };

    /// <summary>
    /// Undefined enum values reach the discard arm and show the InverseWeighting name.
    /// </summary>
    public static string DisplayName(this AutoSwitcherSelectionMode m) => m switch
    {
        AutoSwitcherSelectionMode.EqualProbability => "Equal Probability",
        AutoSwitcherSelectionMode.WeightedByPercentage => "Weighted Selection",
        _ => "Balanced Screen Time",
    };

    public static string Description(this AutoSwitcherSelectionMode m) => m switch
    {
        AutoSwitcherSelectionMode.EqualProbability => "Equal chance to pick any enabled group. Percentage only affects how long camera stays on.",
        AutoSwitcherSelectionMode.WeightedByPercentage => "Higher percentage groups are picked more often AND stay on longer.",
        _ => "Lower percentage groups are picked more often to balance total screen time.",
    };
}
