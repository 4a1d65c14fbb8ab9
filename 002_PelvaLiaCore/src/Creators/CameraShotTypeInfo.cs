using PelvaLia.Core.Settings;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Creators;

// Cue names are an automation protocol, so every variant below is stable
// API on the wire. New shot types can only append, and may never reuse a
// string that an installed client or saved program might already say.
public static class CameraShotTypeInfo
{
    /// <summary>
    /// Audience and any value not listed map to "AUDIENCE". These strings are what FromRaw matches
    /// against.
    /// </summary>
    public static string Raw(this CameraShotType t) => t switch
    {
        CameraShotType.Wide => "WIDE",
        CameraShotType.Medium => "MEDIUM",
        CameraShotType.Close => "CLOSE",
        CameraShotType.ExtremeClose => "EXTREMECLOSE",
        CameraShotType.Two => "TWO",
        CameraShotType.Choir => "CHOIR",
        _ => "AUDIENCE",
    };

    /// <summary>
    /// Case-insensitive match on the wire string. Null or unknown input gives null.
    /// </summary>
    public static CameraShotType? FromRaw(string? raw)
        => Enum.GetValues<CameraShotType>().Cast<CameraShotType?>()
            .FirstOrDefault(t => t!.Value.Raw() == raw?.ToUpperInvariant());

    /// <summary>
    /// Any value not listed is shown as "Audience".
    /// </summary>
    public static string DisplayName(this CameraShotType t) => t switch
    {
        CameraShotType.Wide => L10n.Get("Wide"),
        CameraShotType.Medium => L10n.Get("Medium"),
        CameraShotType.Close => L10n.Get("Close"),
        CameraShotType.ExtremeClose => L10n.Get("Extreme Close"),
        CameraShotType.Two => L10n.Get("Two Shot"),
        CameraShotType.Choir => L10n.Get("Choir"),
        _ => L10n.Get("Audience"),
    };

    /// <summary>Spec §6.4a: what to try first if this shot type has no
    /// matching camera. This is a useful starting default to offer, NOT a
    /// hard-coded answer: a deployment whose AUDIENCE shot is its only wide
    /// camera should set BEST "WIDE"/NEXT "AUDIENCE" per cue/set instead (spec
    /// §4.2/§4.4), leaving this table alone. TWO tries MEDIUM before WIDE.</summary>
    public static IReadOnlyList<CameraShotType> NextBest(this CameraShotType t) => t switch
    {
        CameraShotType.Wide => [CameraShotType.Medium, CameraShotType.Audience],
        CameraShotType.Medium => [CameraShotType.Close, CameraShotType.Wide],
        CameraShotType.Close => [CameraShotType.Medium, CameraShotType.ExtremeClose],
        CameraShotType.ExtremeClose => [CameraShotType.Close, CameraShotType.Medium],
        CameraShotType.Two => [CameraShotType.Medium, CameraShotType.Wide],
        CameraShotType.Choir => [CameraShotType.Wide, CameraShotType.Medium],
        _ => [CameraShotType.Wide],
    };
}
