using System.Globalization;

namespace PelvaLia.Core.Companion.Wire;

/// <summary>Payload values travel as strings; these give them the spelling the Swift
/// side writes and reads (<c>"true"</c>, <c>"1.0"</c>), always in the invariant culture.</summary>
public static class SwiftFormat
{
    /// <summary>Swift's <c>Bool.description</c>: <c>"true"</c> or <c>"false"</c>.</summary>
    public static string Bool(bool value) => value ? "true" : "false";

    /// <summary>Swift's <c>Double.description</c>: a whole number keeps one decimal
    /// (<c>2.0</c>), anything else is the shortest round-trip form.</summary>
    public static string Double(double value)
    {
        if (double.IsNaN(value)) return "nan";
        if (double.IsInfinity(value)) return value > 0 ? "inf" : "-inf";
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        return value == Math.Floor(value) && Math.Abs(value) < 1e16 && !text.Contains('E') ? text + ".0" : text;
    }

    /// <summary>A number as a plain value: whole numbers without a decimal point
    /// (<c>5</c>), others in their shortest round-trip form (<c>0.5</c>).</summary>
    public static string Number(double value) =>
        value == Math.Floor(value) && Math.Abs(value) < 1e15
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Reads a number written by either side; false for null, empty or non-numeric text.</summary>
    public static bool TryDouble(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        switch (text.Trim())
        {
            case "nan": value = double.NaN; return true;
            case "inf" or "+inf": value = double.PositiveInfinity; return true;
            case "-inf": value = double.NegativeInfinity; return true;
        }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
