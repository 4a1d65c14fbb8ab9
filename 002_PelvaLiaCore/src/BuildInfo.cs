/*
 * Reads version numbers from the assembly's own attributes.
 */
using System.Reflection;

namespace PelvaLia.Core;

/// <summary>Readable build stamp taken from the assembly's version attributes.</summary>
public static class BuildInfo
{
    /// <summary>
    /// Keeps the text before any '+', so "1.2.3+abc" gives "1.2.3"; without the attribute it gives
    /// "0.0.0".
    /// </summary>
    public static string Version =>
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public static int Build =>
        Version.Length > 0
        && typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>() is { } fileVersion
            ? int.Parse(fileVersion.Version.Split('.')[^1])
            : 0;
}
