/*
 * Keeps one fencer's raw tallies of victories, bouts and touches, and derives the touch
 * difference, win ratio and its label from them. The derived values carry JsonIgnore, so only the
 * raw counts are serialized.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// One fencer's standing across a tournament's bouts.
/// </summary>
public sealed class TournamentCompetitor
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Club { get; set; } = "";
    public int? Rank { get; set; }
    public int? Pool { get; set; }

    public int Victories { get; set; }
    public int Bouts { get; set; }
    public int TouchesScored { get; set; }
    public int TouchesReceived { get; set; }

    /// <summary>Touch difference: scored minus received.</summary>
    [JsonIgnore] public int Indicator => TouchesScored - TouchesReceived;

    /// <summary>
    /// With no bouts the ratio is 0, which avoids dividing by zero.
    /// </summary>
    [JsonIgnore] public double WinRatio => Bouts > 0 ? (double)Victories / Bouts : 0;

    /// <summary>"1.00", ".667", or "–" before any bout.</summary>
    [JsonIgnore] public string WinRatioLabel
    {
        get
        {
            if (Bouts == 0) return "–";
            // A perfect record prints "1.00". Otherwise three decimals with the leading zero
            // trimmed, so 2 wins in 3 bouts gives "0.667", shown as ".667".
            return (Victories == Bouts ? "1.00" : WinRatio.ToString("F3", CultureInfo.InvariantCulture).TrimStart('0'));
        }
    }

    /// <summary>
    /// This is the last space-separated word. For an empty or all-space name, LastOrDefault is
    /// null, so the whole Name is returned.
    /// </summary>
    [JsonIgnore] public string Surname => Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? Name;

    /// <summary>
    /// Zero prints as "0" with no sign, and negatives use the "−" character rather than a hyphen.
    /// </summary>
    public static string Signed(int value) => value > 0 ? "+" + value.ToString(CultureInfo.InvariantCulture)
        : value < 0 ? "−" + (-value).ToString(CultureInfo.InvariantCulture) : "0";
}
