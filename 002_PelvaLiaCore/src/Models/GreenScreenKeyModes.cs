using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Models;

/// <summary>
/// Raw-value strings of the green screen key modes ("green", "blue", "light", "dark", "custom").
/// </summary>
public static class GreenScreenKeyModes
{
    public const string Green = "green";
    public const string Blue = "blue";
    public const string Light = "light";
    public const string Dark = "dark";
    public const string Custom = "custom";

    /// <summary>
    /// Label has no explicit green arm. Green and any unknown string both reach its default, so a
    /// new mode added here needs its own arm there.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Green, Blue, Light, Dark, Custom];

    /// <returns>The localized label of a key mode; unknown modes are labelled as green.</returns>
    public static string Label(string mode) => mode switch
    {
        Blue => L10n.Get("Blue"),
        Light => L10n.Get("Light"),
        Dark => L10n.Get("Dark"),
        Custom => L10n.Get("Custom"),
        _ => L10n.Get("Green"),
    };
}
