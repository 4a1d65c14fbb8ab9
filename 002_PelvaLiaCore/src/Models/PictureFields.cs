using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Models;

/// <summary>
/// The picture-adjustment fields of a scene item. `Raw` is the serialized key of each field.
/// </summary>
public static class PictureFields
{
    /// <summary>
    /// Plain lower-casing would give "whitebalance", so WhiteBalance gets its camel-case key
    /// explicitly. Every other key is the lower-cased enum name, e.g. Brightness gives
    /// "brightness".
    /// </summary>
    public static string Raw(this PictureField f) => f == PictureField.WhiteBalance ? "whiteBalance" : f.ToString().ToLowerInvariant();

    /// <summary>
    /// Any field not listed falls into (-1, 1), so a new unsigned or multiplicative field must be
    /// added to an explicit arm.
    /// </summary>
    public static (double Lo, double Hi) Range(this PictureField f) => f switch
    {
        PictureField.Contrast or PictureField.Saturation => (0, 2),
        PictureField.Gamma => (0.5, 2),
        PictureField.Sharpness or PictureField.Blur or PictureField.Vignette or PictureField.Sepia => (0, 1),
        _ => (-1, 1), // brightness, highlights, shadows, temperature, tint, vibrance, hue, whiteBalance
    };

    /// <summary>The NEUTRAL value (an untouched slider), also what a reset restores.</summary>
    /// <returns>1 for Contrast/Saturation/Gamma (multiplicative), 0 for everything else.</returns>
    public static double Neutral(this PictureField f) => f is PictureField.Contrast or PictureField.Saturation or PictureField.Gamma ? 1 : 0;

    public static double Clamped(this PictureField f, double v)
    {
        var (lo, hi) = f.Range();
        return Math.Clamp(v, lo, hi);
    }

    public static string Label(this PictureField f) => f switch
    {
        PictureField.Brightness => L10n.Get("Brightness"),
        PictureField.Contrast => L10n.Get("Contrast"),
        PictureField.Highlights => L10n.Get("Highlights"),
        PictureField.Shadows => L10n.Get("Shadows"),
        PictureField.Temperature => L10n.Get("Temperature"),
        PictureField.Tint => L10n.Get("Tint"),
        PictureField.Saturation => L10n.Get("Saturation"),
        PictureField.Vibrance => L10n.Get("Vibrance"),
        PictureField.Hue => L10n.Get("Hue"),
        PictureField.Gamma => L10n.Get("Gamma"),
        PictureField.WhiteBalance => L10n.Get("White Bal"),
        PictureField.Sharpness => L10n.Get("Sharpness"),
        PictureField.Blur => L10n.Get("Blur"),
        PictureField.Vignette => L10n.Get("Vignette"),
        _ => L10n.Get("Sepia"),
    };

    /// <summary>
    /// Per-kind fixed formats: gamma as a two-decimal value, hue in degrees, the unsigned fields as a plain
    /// percentage and the rest as a signed percentage.
    /// </summary>
    public static string Summary(this PictureField f, double value)
    {
        // Rounds half away from zero on both signs: 0.125 gives 13 and -0.125 gives -13.
        int Whole() => (int)Math.Round(value * 100, MidpointRounding.AwayFromZero);
        // The sign test uses the rounded value, so 0.004 shows "0%" rather than "+0%". Negatives
        // already carry "-" from the number.
        string Signed() => Whole() > 0 ? "+" : "";
        return f switch
        {
            PictureField.Gamma => L10n.Get("Gamma %@", value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
            PictureField.Hue => L10n.Get("Hue %lld°", (long)Math.Round(value * 180, MidpointRounding.AwayFromZero)),
            PictureField.WhiteBalance => L10n.Get("White Balance %@%lld%%", Signed(), (long)Whole()),
            PictureField.Contrast or PictureField.Saturation or PictureField.Sharpness or PictureField.Blur or PictureField.Vignette or PictureField.Sepia => $"{f.Label()} {Whole()}%",
            _ => $"{f.Label()} {Signed()}{Whole()}%",
        };
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "whitebalance" or "Brightness" returns null.
    /// </summary>
    public static PictureField? FromRaw(string raw)
    {
        foreach (var f in All) if (Raw(f) == raw) return f;
        return null;
    }

    public static readonly IReadOnlyList<PictureField> All = Enum.GetValues<PictureField>();
}
