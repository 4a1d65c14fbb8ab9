using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Sports;

/// <summary>Turns a board's readings into numbers — no picture involved, so
/// every rule here is unit-testable.</summary>
public static class BoardParsing
{
    /// <summary>Letters that are misread digits.</summary>
    /// <remarks>Mapped to the digit they resemble rather than refused.</remarks>
    private static readonly Dictionary<char, char> Lookalikes = new()
    {
        ['O'] = '0',
        ['o'] = '0',
        ['D'] = '0',
        ['Q'] = '0',
        ['l'] = '1',
        ['I'] = '1',
        ['i'] = '1',
        ['|'] = '1',
        ['/'] = '1',
        ['!'] = '1',
        ['Z'] = '2',
        ['z'] = '2',
        ['S'] = '5',
        ['s'] = '5',
        ['b'] = '6',
        ['G'] = '6',
        ['T'] = '7',
        ['B'] = '8',
        ['g'] = '9',
        ['q'] = '9',
    };

    /// <summary>The digits in the text, with lookalike letters read as the
    /// digits they resemble; everything else is dropped.</summary>
    public static string Digits(string text)
    {
        // Any character that is neither a digit nor a lookalike is dropped, so "1-2" yields "12".
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            // char.IsNumber also accepts Unicode numerals outside 0–9; they are kept here, and
            // invariant int.TryParse then rejects the whole string.
            char? mapped = char.IsNumber(c)
                ? c
                : Lookalikes.TryGetValue(c, out var d) ? d : null;
            if (mapped is { } value)
                sb.Append(value);
        }
        return sb.ToString();
    }

    /// <summary>True when every letter in the text is a lookalike of a digit.</summary>
    public static bool LooksNumeric(string text) =>
        text.All(c => !char.IsLetter(c) || Lookalikes.ContainsKey(c));

    /// <summary>What the digits show — <c>null</c> unless there are some.</summary>
    private static int? I(string s) => int.TryParse(s, NumberStyles.AllowLeadingSign,
        CultureInfo.InvariantCulture, out var i) ? i : null;

    /// <summary>A point total: one to three digits, inside the maximum if
    /// there is one.</summary>
    /// <remarks>A figure above the maximum is not reported, rather than held
    /// at the last number read.</remarks>
    public static int? Score(string text, int? max = null)
    {
        // One letter that is not a lookalike rejects the text: "1A" gives null, but "1O" gives 10.
        if (!LooksNumeric(text)) return null;
        var digits = Digits(text);
        // "--" gives no digits and "1000" gives four, so both are null.
        if (digits.Length is < 1 or > 3) return null;
        // n must not exceed max, so with a maximum of 15, "16" is null.
        return I(digits) is { } n && (max is null || n <= max) ? n : null;
    }

    /// <summary>
    /// A clock value, in seconds: <c>02:34</c> and <c>9.34</c> (minutes and
    /// seconds), <c>9.3</c> (seconds and tenths), <c>1123</c> (eleven minutes
    /// and twenty-three seconds — three or four digits, the last two the
    /// seconds) and <c>1:23.4</c> (minutes, seconds and tenths).
    /// </summary>
    public static double? Clock(string text)
    {
        // Spaces go first, so "1 23" is read as the single figure "123".
        var value = text.Replace(" ", "");
        if (!LooksNumeric(value)) return null;
        // ':' and the dot printers use between minutes and seconds.
        var parts = value.Split([':', '.', ';', '\''])
            .Select(Digits).Where(p => p.Length > 0).ToList();
        // "1:23.4" gives 60 + 23 + 0.4 = 83.4. Seconds must be below 60 and the tenths exactly one
        // digit; minutes have no limit.
        if (parts is [var phrases, var seconds, var tenths]
            && I(phrases) is { } phraseMinutes && I(seconds) is { } seconds3
            && I(tenths) is { } tenths3 && seconds3 < 60 && tenths.Length == 1)
            return phraseMinutes * 60 + seconds3 + tenths3 / 10.0;
        // Two parts: "02:34" gives 154 and "9.34" gives 574; "1:75" is null. "9.345" matches
        // neither rule and falls through to null.
        if (parts is [var mm, var ss] && I(mm) is { } minutes && I(ss) is { } seconds2)
        {
            // Minutes and seconds are two digits or a colon apart.
            if (value.Contains(':') || value.Contains(';') || ss.Length == 2)
                return seconds2 >= 60 ? null : minutes * 60 + seconds2;
            // One digit after a point is tenths of a second.
            if (ss.Length == 1)
                return minutes + seconds2 / 10.0;
        }
        // "1123" gives 11 × 60 + 23 = 683, and "123" gives 83; "960" is null because its last two
        // digits are 60.
        if (parts is [var whole] && whole.Length is 3 or 4 && I(whole) is { } n)
        {
            var s = n % 100;
            return s >= 60 ? null : n / 100 * 60 + s;
        }
        return null;
    }

    /// <summary>Whether a lamp is lit, read as a picture rather than a
    /// number — a lamp is its colour and nothing else.</summary>
    /// <remarks>Red wants red above green <b>and</b> blue; green wants green
    /// above red and blue. The lamp must also be brighter than its baseline
    /// at rest by a clear margin.</remarks>
    public static bool LampLit(double red, double green, double blue,
        double? baseline, bool wantRed)
    {
        var brightness = (red + green + blue) / 3;
        // 0.15 stands in for a baseline when the lamp was never calibrated.
        var floor = baseline ?? 0.15;
        // The larger of ×1.6 and +0.12 applies: baseline 0.15 needs above 0.27, baseline 0.5 needs
        // above 0.8. The two meet at a baseline of 0.2.
        var bright = brightness > Math.Max(floor * 1.6, floor + 0.12);
        // Green's ratios are looser than red's: 1.3 against red and 1.2 against blue, where red
        // needs 1.4 against both.
        var hue = wantRed
            ? red > green * 1.4 && red > blue * 1.4
            : green > red * 1.3 && green > blue * 1.2;
        return bright && hue;
    }
}

/// <summary>A reading that has to repeat before it is believed.</summary>
public sealed class BoardStability
{
    private readonly Dictionary<BoardField, (string Value, int Agree)> _candidates = [];

    /// <summary>True when <paramref name="value"/> has now been seen at least
    /// <paramref name="required"/> times in a row.</summary>
    public bool Accept(BoardField field, string value, int required)
    {
        // Counts are kept per field; a different value restarts at 1, so "3", "3", "4" count 1, 2,
        // 1.
        _candidates[field] = _candidates.TryGetValue(field, out var c) && c.Value == value
            ? (value, c.Agree + 1)
            : (value, 1);
        // A required count of zero or less accepts the first sighting. The count keeps rising, so
        // later agreeing reads stay accepted.
        return _candidates[field].Agree >= Math.Max(1, required);
    }
}
