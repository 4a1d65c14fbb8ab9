namespace PelvaLia.Core.Audio;

/// <summary>
/// Shared helpers for <see cref="Severity"/>, so the table is not restated in every view.
/// </summary>
public static class SeverityExtensions
{
    /// <summary>Worth raising: anything reading MODERATE or HIGH.</summary>
    public static bool IsWorthFixing(this Severity s) => s != Severity.Good;

    /// <summary>The severity word, without the domain noun.</summary>
    public static string Raw(this Severity s) => s switch
    {
        Severity.Good => "GOOD",
        Severity.Moderate => "MODERATE",
        _ => "HIGH",
    };
}
