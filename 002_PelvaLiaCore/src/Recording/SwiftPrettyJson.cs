/*
 * Serializes a tree of null, bool, string, int, long, double, string-keyed dictionaries and object
 * sequences into indented JSON text. Write starts the recursion at level 0, and Emit picks the
 * output by runtime type. Each container child becomes a deferred writer action, so Container
 * alone places commas, newlines and padding. The nesting level grows by one per container, and the
 * StringBuilder is the only shared state.
 */
using System.Globalization;
using System.Text;

namespace PelvaLia.Core.Recording;

/// <summary>
/// JSON writer matching Swift's <c>JSONEncoder(outputFormatting:
/// [.prettyPrinted, .sortedKeys])</c>: two-space indentation, " : " between key
/// and value, empty containers rendered as "[\n\n]" / "{\n\n}", object keys in
/// byte/ordinal order, and booleans as true/false.
/// </summary>
public static class SwiftPrettyJson
{
    public static string Write(object value)
    {
        var sb = new StringBuilder();
        Emit(sb, value, 0);
        return sb.ToString();
    }

    /// <summary>RFC 3339 in UTC with no fractional seconds ("2026-05-12T10:04:00Z").</summary>
    public static string Iso8601(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static void Emit(StringBuilder sb, object? v, int level)
    {
        switch (v)
        {
            case null: sb.Append("null"); return;
            case bool b: sb.Append(b ? "true" : "false"); return;
            case string s: Quote(sb, s); return;
            // Only int and long reach this branch; float, decimal and other numeric types fall
            // through to the ArgumentException below.
            case int: case long:
                sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                return;
            case double d: sb.Append(Number(d)); return;
            case IDictionary<string, object?> dict:
                // Keys are sorted ordinally, so "B" comes before "a".
                Container(sb, '{', '}', level,
                    dict.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                        .Select(kv => new Action<StringBuilder>(w =>
                        { Quote(w, kv.Key); w.Append(" : "); Emit(w, kv.Value, level + 1); })));
                return;
            case IEnumerable<object?> seq:
                Container(sb, '[', ']', level,
                    seq.Select(x => new Action<StringBuilder>(w => Emit(w, x, level + 1))));
                return;
            default:
                throw new ArgumentException("Unsupported JSON value " + v.GetType());
        }
    }

    private static void Container(StringBuilder sb, char open, char close, int level,
        IEnumerable<Action<StringBuilder>> items)
    {
        // Items sit one level deeper than the brackets, e.g. level 1 pads items with 4 spaces and
        // the closing bracket with 2.
        var pad = new string(' ', (level + 1) * 2);
        sb.Append(open).Append('\n');
        var first = true;
        foreach (var item in items)
        {
            if (!first) sb.Append(",\n");
            first = false;
            sb.Append(pad);
            item(sb);
        }
        // An empty container still gets a blank line, e.g. "[\n\n]" at level 0 or "{\n\n  }" at
        // level 1.
        if (first) sb.Append('\n').Append(' ', level * 2).Append(close);
        else sb.Append('\n').Append(new string(' ', level * 2)).Append(close);
    }

    private static string Number(double d)
    {
        // NaN and infinities have no JSON form and are written as 0.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
        var s = d.ToString("R", CultureInfo.InvariantCulture);
        // Round-trip format can yield exponent form such as "1E-05"; the fixed pattern rewrites it
        // as "0.00001".
        return s.Contains('E') ? d.ToString("0.#################", CultureInfo.InvariantCulture) : s;
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '/': sb.Append("\\/"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
