namespace PelvaLia.Core.Sports;

/// <summary>
/// A result on a heat sheet — the time a swimmer touched the wall, a runner crossed the line — kept
/// to hundredths. A number of seconds.
/// </summary>
public static class FieldMark {
    /// <summary>100m: '11.07'. 800m: '2:08.41'. 3,000m: '8:24.00'. Two decimals always.</summary>
    public static string Format(double seconds) {
        // NaN, infinities and negative times all print as a single en dash.
        if (!double.IsFinite(seconds) || seconds < 0) return "–";
        // Rounding to hundredths comes first so carries work: 59.999 becomes 6000 hundredths and
        // prints "1:00.00", never "60.00".
        long hundredths = (long)Math.Round(seconds * 100.0, MidpointRounding.AwayFromZero);
        // 3725.5 s is 372550 hundredths: 1 hour, 2 minutes, 5.50 seconds, printed "1:02:05.50".
        long hours = hundredths / 360_000, minutes = (hundredths % 360_000) / 6_000;
        double secs = (hundredths % 6_000) / 100.0;
        return hours > 0 ? $"{hours}:{minutes:00}:{secs.ToString("00.00", System.Globalization.CultureInfo.InvariantCulture)}"
             : minutes > 0 ? $"{minutes}:{secs.ToString("00.00", System.Globalization.CultureInfo.InvariantCulture)}"
             : secs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The seconds a heat was typed in as: '11.07', '2:08.41', '1:08:41'. Anything off that
    /// shape — a trailing colon, an empty part — isn't a result.</summary>
    public static double? Parse(string text) {
        string[] parts = text.Trim(' ', '\t').Split(':');
        if (parts.Length is < 1 or > 3) return null;
        double seconds = 0;
        for (int i = 0; i < parts.Length; i++) {
            bool last = i == parts.Length - 1;
            if (parts[i].Length == 0 || !double.TryParse(parts[i],
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out double value) || value < 0) return null;
            // Only the last part may carry a fraction, so "1.5:00" is refused.
            if (!last && value != Math.Floor(value)) return null;
            // Every part after the first must be under 60, but the first is unbounded: "90:00" is
            // 5400 seconds. "2:08.41" is 2 × 60 + 8.41 = 128.41.
            if (i > 0 && value >= 60) return null;
            seconds = seconds * 60 + value;
        }
        return seconds;
    }

    /// <summary>Points, strokes, reps, times — a whole number where that's what it is, two places when
    /// it isn't.</summary>
    public static string FormatScore(double value) => value == Math.Round(value)
        ? ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Statuses with no short label, such as a finish, give an empty string.
/// </summary>
public static class FieldResultStatusInfo {
    public static string ShortLabel(this FieldResultStatus s) => s switch {
        FieldResultStatus.Disqualified => PelvaLia.Core.Localization.L10n.Get("DQ"),
        FieldResultStatus.DidNotStart => PelvaLia.Core.Localization.L10n.Get("DNS"),
        FieldResultStatus.DidNotFinish => PelvaLia.Core.Localization.L10n.Get("DNF"),
        _ => "",
    };
}
