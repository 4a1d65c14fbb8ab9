/*
 * The enum names how a bout was decided and is written to JSON as its member name rather than a
 * number; the two extension methods turn a value into a scoring-table abbreviation and a display
 * name through L10n.Get.
 */
using System.Text.Json.Serialization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>How a bout was decided.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BoutResult
{
    Points,
    Decision,
    Major,
    TechFall,
    Fall,
    Forfeit,
    Bye,
}

/// <summary>Scoring-table abbreviation and display name for a <see cref="BoutResult"/>.</summary>
public static class BoutResultInfo
{
    /// <summary>
    /// Points falls to the default arm and returns an empty string without going through L10n.Get.
    /// </summary>
    public static string ShortLabel(this BoutResult r) => r switch
    {
        BoutResult.Decision => L10n.Get("DEC"),
        BoutResult.Major    => L10n.Get("MD"),
        BoutResult.TechFall => L10n.Get("TF"),
        BoutResult.Fall     => L10n.Get("FALL"),
        BoutResult.Forfeit  => L10n.Get("FF"),
        BoutResult.Bye      => L10n.Get("BYE"),
        _                   => "",
    };

    /// <summary>
    /// Bye is the default arm here, so any value not listed above, including an undefined cast
    /// number, displays as Bye.
    /// </summary>
    public static string DisplayName(this BoutResult r) => L10n.Get(r switch
    {
        BoutResult.Points   => "Points",
        BoutResult.Decision => "Dec",
        BoutResult.Major    => "Major",
        BoutResult.TechFall => "Tech",
        BoutResult.Fall     => "Fall",
        BoutResult.Forfeit  => "Forfeit",
        _                   => "Bye",
    });
}
