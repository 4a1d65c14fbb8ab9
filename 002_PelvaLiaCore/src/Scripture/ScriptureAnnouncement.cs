/*
 * Builds scripture callout announcements from a string parameter map and gives them identity by Id
 * alone. Parse requires reference, version, text, book and three integer verse fields, and returns
 * null when any is missing or not an integer. Equals and GetHashCode both use only Id, so a resent
 * callout with the same calloutId matches the earlier record even when its timestamp or text
 * differ.
 */
using System.Globalization;

namespace PelvaLia.Core.Scripture;

/// <summary>
/// A re-displayable scripture callout announcement. Two announcements are the
/// same callout when their Ids match.
/// </summary>
public sealed record ScriptureAnnouncement(
    Guid Id,
    string Reference,
    string Version,
    string Text,
    string Book,
    int Chapter,
    int StartVerse,
    int EndVerse,
    string Source = "WordOnTap")
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;

    public bool Equals(ScriptureAnnouncement? other) => other is not null && other.Id == Id;

    public override int GetHashCode() => Id.GetHashCode();

    public static ScriptureAnnouncement? Parse(
        IReadOnlyDictionary<string, string> parameters)
    {
        // A missing chapter or verse key gives null from GetValueOrDefault, and TryParse fails on
        // null, so it also returns null; numbers use invariant culture.
        if (!parameters.TryGetValue("reference", out var reference) ||
            !parameters.TryGetValue("version", out var version) ||
            !parameters.TryGetValue("text", out var text) ||
            !parameters.TryGetValue("book", out var book) ||
            !int.TryParse(
                parameters.GetValueOrDefault("chapter"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var chapter) ||
            !int.TryParse(
                parameters.GetValueOrDefault("startVerse"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var startVerse) ||
            !int.TryParse(
                parameters.GetValueOrDefault("endVerse"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var endVerse))
        {
            return null;
        }

        var calloutId = parameters.GetValueOrDefault("calloutId");
        // A missing or malformed calloutId gets a fresh Guid, so that callout never equals an
        // earlier one.
        var id = Guid.TryParse(calloutId, out var parsedId) ? parsedId : Guid.NewGuid();

        // An absent source key falls back to WordOnTap, matching the constructor default.
        var source = parameters.GetValueOrDefault("source") ?? "WordOnTap";
        return new ScriptureAnnouncement(
            id,
            reference,
            version,
            text,
            book,
            chapter,
            startVerse,
            endVerse,
            source)
        {
            Timestamp = DateTimeOffset.UtcNow,
        };
    }
}
