using System.Text.Json;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Suite;

/// <summary>How the suite stores its small records (pairings, approved devices): the Swift side's
/// JSON (camel case, dates as reference-date seconds), compact.</summary>
public static class SuiteJson
{
    public static JsonSerializerOptions Options { get; } = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, indented: false);

    /// <summary>Standard base64 to bytes; null for null, empty or malformed text.</summary>
    public static byte[]? FromBase64(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }
}

/// <summary>How suite message payloads spell values (all payload values are strings).</summary>
public static class SuiteText
{
    /// <summary>A flag as the payload string: <c>"true"</c> or <c>"false"</c>.</summary>
    public static string StringsFlag(bool value) => value ? "true" : "false";
}
