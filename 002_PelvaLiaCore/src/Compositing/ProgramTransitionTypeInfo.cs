/*
 * Turns each transition value into its member name with a lowercased first letter. Parsing
 * compares the raw string case-sensitively against that form for every value. When nothing
 * matches, or the input is null or empty, the result is Crossfade.
 */
using System;

namespace PelvaLia.Core.Compositing;

/// <summary>
/// Stable raw-value mapping for ProgramTransitionType (lowerCamelCase
/// names). Unknown strings yield Crossfade.
/// </summary>
public static class ProgramTransitionTypeInfo
{
    public static string RawValue(this ProgramTransitionType t)
    {
        var name = t.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static bool TryParse(string raw, out ProgramTransitionType type)
    {
        type = ProgramTransitionType.Crossfade;
        if (string.IsNullOrEmpty(raw)) return false;
        foreach (var v in Enum.GetValues<ProgramTransitionType>())
        {
            if (v.RawValue() == raw)
            {
                type = v;
                return true;
            }
        }
        return false;
    }
}
