/*
 * Formats catalog strings that carry printf-style placeholders, so that they can be filled in with
 * .NET values. Format walks the text once and copies literal characters. At each '%' it calls
 * TryParseSpec to read one conversion. It then picks an argument by explicit position or by a
 * running counter, and hands that argument to Render. Render dispatches on the conversion letter
 * to the string, signed, unsigned or floating helpers, which share PadNumber and PadText for width
 * handling. ArgumentCount uses the same parser to report how many arguments a format expects.
 */
using System.Text;

namespace PelvaLia.Core.Localization;

/// <summary>
/// printf-style substitution for catalog strings (%@, %d, %.2f, %1$lld, and %% for a literal percent sign).
/// A spec with n$ takes the n-th argument; a spec without one takes the next sequential argument.
/// </summary>
public static class PrintfFormatter
{
    public static string Format(string format, params object[] args)
    {
        // Text with no '%' comes back as the same instance, without building anything.
        if (format.IndexOf('%') < 0)
            return format;

        var sb = new StringBuilder(format.Length + 16);
        int next = 0;                       // next sequential argument index
        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            if (c != '%')
            {
                sb.Append(c);
                continue;
            }
            // "%%" yields a single '%', and the index skips the second '%' so it is not read as
            // the start of a spec.
            if (i + 1 < format.Length && format[i + 1] == '%')
            {
                sb.Append('%');
                i++;
                continue;
            }
            // Text that does not parse as a conversion keeps its '%' as a literal, and scanning
            // resumes at the next character; for example, "100%" at the end of the string stays
            // "100%".
            if (!TryParseSpec(format, i, out var spec, out int end))
            {
                sb.Append('%');
                continue;
            }
            // Positional specs do not advance the sequential counter: with "%2$@ %1$@" and args
            // ("a", "b"), the output is "b a".
            int index = spec.Position > 0 ? spec.Position - 1 : next++;
            if (index >= args.Length)
            {
                // When there are too few arguments, the raw spec text is copied out, so "%d" with
                // no args stays "%d".
                sb.Append(format, i, end - i);    // missing argument: keep the spec verbatim
                i = end - 1;
                continue;
            }
            sb.Append(Render(spec, args[index]));
            // This is end - 1 because the for loop's i++ then lands on the first character after
            // the spec.
            i = end - 1;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the highest position used, counting each unnumbered spec in sequence: "%d %d" gives
    /// 2, "%1$@ %3$@" gives 3, and "%%" counts nothing.
    /// </summary>
    public static int ArgumentCount(string format)
    {
        int next = 0, max = 0;
        for (int i = 0; i < format.Length; i++)
        {
            if (format[i] != '%') { continue; }
            if (i + 1 < format.Length && format[i + 1] == '%') { i++; continue; }
            if (!TryParseSpec(format, i, out var spec, out int end)) { continue; }
            max = Math.Max(max, spec.Position > 0 ? spec.Position : ++next);
            i = end - 1;
        }
        return max;
    }

    private readonly record struct Spec(int Position, string Flags, int Width, int Precision, char Type);

    // Parses from the % at `start`; returns false when the text is not a valid conversion.
    private static bool TryParseSpec(string f, int start, out Spec spec, out int end)
    {
        spec = default;
        end = start;
        int i = start + 1;

        int position = 0;
        int j = i;
        // Leading digits count as a position only when a '$' follows them; in "%5d" the scan stops
        // at 'd', so i is left alone and the 5 is read again below as the width.
        while (j < f.Length && char.IsAsciiDigit(f[j])) { j++; }
        if (j > i && j < f.Length && f[j] == '$')
        {
            position = int.Parse(f.AsSpan(i, j - i), System.Globalization.CultureInfo.InvariantCulture);
            i = j + 1;
        }

        int flagsStart = i;
        // Flags may repeat and come in any order.
        while (i < f.Length && f[i] is ' ' or '0' or '-' or '+' or '#') { i++; }
        string flags = f[flagsStart..i];

        int width = 0;
        while (i < f.Length && char.IsAsciiDigit(f[i])) { width = width * 10 + (f[i++] - '0'); }

        // A precision of -1 means none was given; "%.f" gives 0.
        int precision = -1;
        if (i < f.Length && f[i] == '.')
        {
            i++;
            precision = 0;
            while (i < f.Length && char.IsAsciiDigit(f[i])) { precision = precision * 10 + (f[i++] - '0'); }
        }

        // Length modifiers such as "ll" in "%1$lld" are accepted and then dropped, because
        // arguments are converted from their runtime type.
        while (i < f.Length && f[i] is 'l' or 'h' or 'L' or 'z' or 'j' or 't' or 'q') { i++; }

        // A format that ends inside a spec does not parse, and the '%' stays literal.
        if (i >= f.Length) { return false; }
        char type = f[i];
        if (type is not ('@' or 'd' or 'i' or 'u' or 'f' or 'F' or 'e' or 'E' or 'g' or 'G' or 'x' or 'X' or 'o' or 'c' or 'C' or 's' or 'S'))
        {
            return false;
        }

        spec = new Spec(position, flags, width, precision, type);
        end = i + 1;
        return true;
    }

    private static string Render(Spec s, object? arg)
    {
        // Most specifiers inline their padding into the formatted number (flags/width/precision interplay, see C printf(3)).
        string body;
        bool numeric = false;
        switch (s.Type)
        {
            case '@' or 'S' or 's':
                // IFormattable values use the invariant culture, so 1.5 prints as "1.5" whatever
                // the current culture is.
                body = arg is null ? "(null)" : arg is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : arg.ToString() ?? "";
                // For strings, precision is a maximum length: "%.3@" with "abcdef" gives "abc".
                if (s.Precision >= 0 && body.Length > s.Precision) { body = body[..s.Precision]; }
                break;
            case 'c' or 'C':
                // An int is read as a Unicode code point, so 65 gives "A".
                body = arg is char ch ? ch.ToString() : (arg is int cp ? char.ConvertFromUtf32(cp) : arg?.ToString() ?? "");
                break;
            case 'd' or 'i':
                numeric = true;
                body = SignedText(ToInt64(arg), s);
                break;
            case 'u':
                numeric = true;
                body = ToUInt64(arg).ToString(System.Globalization.CultureInfo.InvariantCulture);
                body = Pad(body, s, zeroAllowed: false);
                break;
            case 'x' or 'X' or 'o':
                numeric = true;
                ulong u = ToUInt64(arg);
                body = s.Type == 'o' ? Convert.ToString((long)u, 8) : u.ToString(s.Type == 'x' ? "x" : "X", System.Globalization.CultureInfo.InvariantCulture);
                body = Pad(body, s, zeroAllowed: false);
                break;
            default:
                numeric = true;
                body = FloatText(ToDouble(arg), s);
                break;
        }
        // Numeric bodies have already been padded by their helpers; only text goes through
        // PadText.
        return numeric ? body : PadText(body, s);
    }

    private static string SignedText(long v, Spec s)
    {
        // The magnitude is taken as a decimal because Math.Abs(long.MinValue) would throw an
        // overflow.
        string magnitude = Math.Abs((decimal)v).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Precision sets a minimum number of digits: "%.3d" with 7 gives "007".
        if (s.Precision > magnitude.Length) { magnitude = magnitude.PadLeft(s.Precision, '0'); }
        string sign = v < 0 ? "-" : s.Flags.Contains('+') ? "+" : s.Flags.Contains(' ') ? " " : "";
        // Precision cancels the 0 flag for integers, as in C.
        return PadNumber(sign, magnitude, s, zeroAllowed: s.Precision < 0);
    }

    private static string FloatText(double v, Spec s)
    {
        // With no precision, six decimals are used as in C, so "%f" with 1.5 gives "1.500000".
        int p = s.Precision < 0 ? 6 : s.Precision;
        // Negative zero keeps its '-' sign. When no sign is needed, '+' takes priority over ' '.
        string sign = v < 0 || (v == 0 && double.IsNegative(v)) ? "-" : s.Flags.Contains('+') ? "+" : s.Flags.Contains(' ') ? " " : "";
        double a = Math.Abs(v);
        string digits;
        if (double.IsNaN(v))
        {
            digits = "nan";
            // NaN never shows a sign, while infinity keeps one, as in "-inf".
            sign = "";
        }
        else if (double.IsInfinity(v))
        {
            digits = "inf";
        }
        else
        {
            switch (s.Type)
            {
                case 'e':
                case 'E':
                    // The custom pattern fixes the mantissa digits and a signed two-digit
                    // exponent: "%.2e" with 12345 gives "1.23e+04".
                    digits = a.ToString((s.Type == 'e' ? "0." + new string('0', p) + "e+00" : "0." + new string('0', p) + "E+00"), System.Globalization.CultureInfo.InvariantCulture);
                    // At zero precision, any decimal point left by the pattern is removed.
                    if (p == 0) { digits = digits.Replace(".", ""); }
                    break;
                case 'g':
                case 'G':
                    // Precision counts significant digits here, and 0 is treated as 1.
                    digits = a.ToString("G" + Math.Max(1, p == 0 ? 1 : p), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                default:
                    digits = a.ToString("F" + p, System.Globalization.CultureInfo.InvariantCulture);
                    break;
            }
        }
        return PadNumber(sign, digits, s, zeroAllowed: !double.IsNaN(v) && !double.IsInfinity(v));
    }

    private static string PadNumber(string sign, string digits, Spec s, bool zeroAllowed)
    {
        int len = sign.Length + digits.Length;
        // Width only adds padding and never truncates.
        if (s.Width <= len) { return sign + digits; }
        if (s.Flags.Contains('-')) { return (sign + digits).PadRight(s.Width); }
        // Zero fill goes between the sign and the digits: "%05d" with -42 gives "-0042".
        if (s.Flags.Contains('0') && zeroAllowed) { return sign + digits.PadLeft(s.Width - sign.Length, '0'); }
        // By default the text is right-aligned with spaces: "%-6d" with 42 gives "42    ", while
        // "%6d" gives "    42".
        return (sign + digits).PadLeft(s.Width);
    }

    /// <summary>
    /// Used for unsigned, hex and octal output. Zero fill depends on whether a precision was given:
    /// "%04x" with 255 gives "00ff".
    /// </summary>
    private static string Pad(string body, Spec s, bool zeroAllowed) => PadNumber("", body, s, zeroAllowed: s.Precision < 0);

    /// <summary>
    /// Text and characters are padded with spaces only.
    /// </summary>
    private static string PadText(string body, Spec s)
    {
        if (s.Width <= body.Length) { return body; }
        return s.Flags.Contains('-') ? body.PadRight(s.Width) : body.PadLeft(s.Width);
    }

    /// <summary>
    /// Types without a direct case fall back to an invariant integer parse of their text, so "12"
    /// gives 12, while "1.5", null or other unparseable input gives 0.
    /// </summary>
    private static long ToInt64(object? a) => a switch
    {
        long l => l,
        int i => i,
        short s => s,
        sbyte b => b,
        byte b => b,
        ushort s => s,
        uint u => u,
        ulong u => (long)u,
        double d => (long)d,
        float f => (long)f,
        decimal m => (long)m,
        bool b => b ? 1 : 0,
        char c => c,
        Enum e => Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture),
        _ => long.TryParse(a?.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0,
    };

    /// <summary>
    /// A negative value keeps its bit pattern, so "%x" with -1 gives "ffffffffffffffff".
    /// </summary>
    private static ulong ToUInt64(object? a) => unchecked((ulong)ToInt64(a));

    /// <summary>
    /// Other types are parsed from their invariant text first and only then converted as integers;
    /// an int 3 becomes 3.0, and true becomes 1 through ToInt64.
    /// </summary>
    private static double ToDouble(object? a) => a switch
    {
        double d => d,
        float f => f,
        decimal m => (double)m,
        _ => double.TryParse(a?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : ToInt64(a),
    };
}
