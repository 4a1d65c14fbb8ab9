namespace PelvaLia.Core.Sports;

/// <summary>The wire spelling of a marker kind: "start" or "end".</summary>
public static class SportsMarkerKindInfo
{
    /// <summary>Lowercase on purpose: integrations branch on this string.</summary>
    public static string WireName(this SportsMarkerKind k) => k == SportsMarkerKind.ActionStart ? "start" : "end";
}

/// <summary>
/// One captured marker, start or end. <c>Time</c> is the marker's moment in the
/// video's clock; <see cref="TappedAt"/> keeps when the mark was tapped.
/// </summary>
public sealed record SportsMarker(
    Guid Id,
    SportsMarkerKind Kind,
    double Time,
    double TappedAt,
    GameEventSource Source,
    string? PlayerNumber = null,
    string Label = "");
