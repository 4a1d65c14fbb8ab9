using System.Globalization;

namespace PelvaLia.Core.Suite;

/// <summary>
/// The typed tool names as they travel on the mesh.
/// </summary>
public static class SuiteBrainToolNames
{
    /// <summary>
    /// Any tool other than the two named ones travels as liveScripture.
    /// </summary>
    public static string Wire(this SuiteBrainTool tool) => tool switch
    {
        SuiteBrainTool.CurrentSermon => "currentSermon",
        SuiteBrainTool.Search => "searchSermons",
        _ => "liveScripture",
    };
}

/// <summary>
/// Typed destinations for the three fixed reads. Classifying an answer and choosing where it belongs is plain data
/// any test can pin down.
/// </summary>
public static class SuiteBrainAnswers
{
    /// <summary><c>"title||speaker||date||topicCount"</c>. Any field may be empty; <c>"none"</c> means nothing selected.</summary>
    public sealed record CurrentSermon(string? Title, string? Speaker, DateTimeOffset? Date, int? TopicCount);

    public static CurrentSermon? ParseCurrentSermon(string raw)
    {
        if (raw == "none")
            return null;
        // Empty fields are kept, so "A||B||||3" splits into four fields. That gives Title "A",
        // Speaker "B", an empty date that fails to parse to null, and TopicCount 3. A title
        // containing "||" shifts the count and the whole answer becomes null.
        var fields = raw.Split("||", StringSplitOptions.None);
        if (fields.Length != 4)
            return null;
        // Invariant culture: the date on the wire is fixed across locales.
        DateTimeOffset? date = DateTimeOffset.TryParse(fields[2], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
        // An empty title or speaker stays an empty string, not null. A date without an offset is
        // read as UTC.
        return new CurrentSermon(
            fields[0],
            fields[1],
            date,
            int.TryParse(fields[3], out var topics) ? topics : null);
    }

    /// <summary>Hits joined by <c>||</c>, most relevant first.</summary>
    public static IReadOnlyList<string> ParseSearchResults(string raw)
        => raw.Length == 0 ? Array.Empty<string>() : raw.Split("||", StringSplitOptions.None);

    /// <summary>The scripture text, or null when the answer is empty.</summary>
    public static string? ParseLiveScripture(string raw) => raw.Length == 0 ? null : raw;
}
