using System.Globalization;

namespace PelvaLia.Core.Sports;

/// <summary>How play-review messages spell numbers: invariant culture, no exponent, six decimals at most.</summary>
public static class PlayReviewWire
{
    public static string Number(double v)
        => double.IsFinite(v) ? v.ToString("0.######", CultureInfo.InvariantCulture) : "0";
}
