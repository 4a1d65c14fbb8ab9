using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaLia.Core.Cameras;

/// <summary>The canonical group names.</summary>
public static class CameraGroups
{
    public const string A = "Camera Group A";
    public const string B = "Camera Group B";
    public const string C = "Camera Group C";
    public const string D = "Camera Group D";
    public const string Unassigned = "Unassigned";

    /// <summary>
    /// Kept in the same order as Priority.
    /// </summary>
    public static readonly string[] Assigned = { A, B, C, D };

    /// <summary>The display letter — "A", "B", … — of an assigned group.</summary>
    public static string Letter(string raw) => raw switch
    {
        A => "A",
        B => "B",
        C => "C",
        D => "D",
        _ => "?"
    };

    /// <summary>A group's place in the standard order: A, B, C, D — and every
    /// unassigned source after all of them, whatever it is named.</summary>
    public static int Priority(string raw) => raw switch
    {
        A => 0,
        B => 1,
        C => 2,
        D => 3,
        _ => 99
    };

    /// <summary>
    /// Case-insensitive. Anything other than A to D maps to Unassigned.
    /// </summary>
    public static string FromLetter(string letter) => letter.ToUpperInvariant() switch
    {
        "A" => A,
        "B" => B,
        "C" => C,
        "D" => D,
        _ => Unassigned
    };

    /// <summary>
    /// Matches the exact constants only, so "camera group a" is not assigned.
    /// </summary>
    public static bool IsAssigned(string raw) =>
        raw is A or B or C or D;
}

/// <summary>
/// Camera numbering, one rule in one place: the next number is the first one no
/// source is using, so deleting and adding hands the number back.
/// </summary>
public static class CameraNumbering
{
    /// <summary>
    /// The number a newly-created camera gets: the lowest number no source is using.
    /// </summary>
    public static int NextAvailable(IEnumerable<int> used)
    {
        var taken = used.ToHashSet();
        // Example: {1, 2, 4} gives 3. When 1 to 99 are all taken, it goes one past the highest, so
        // {1..99, 150} gives 151.
        for (var n = 1; n <= 99; n++)
            if (!taken.Contains(n)) return n;

        // Nothing free below 100: continue past the highest number in use rather than
        // reusing an early gap.
        return taken.Count == 0 ? 1 : taken.Max() + 1;
    }

    /// <summary>
    /// The Add dialog's own pick: the first FREE number from 1 to 9, or 1 when all of
    /// them are in use.
    /// </summary>
    public static int FirstFreePickerNumber(IEnumerable<int> used)
    {
        var taken = used.ToHashSet();
        for (var n = 1; n <= 9; n++)
            if (!taken.Contains(n)) return n;
        // When 1 to 9 are all taken, this returns 1 even though 1 is in use.
        return 1;
    }

    /// <summary>
    /// The number an Add-Camera pick actually gets: the one chosen, unless it is
    /// already in use, in which case the first free picker number. A free pick is
    /// never overridden; only a COLLIDING pick falls back.
    /// </summary>
    public static int ChosenOrFree(int chosen, IEnumerable<int> used) =>
        used.Contains(chosen) ? FirstFreePickerNumber(used) : chosen;

    /// <summary>
    /// The designation — group letter and number, "A4" — to show beside a chosen name,
    /// or null when there is no chosen name (the display name already is the
    /// designation) or the source has no assigned group.
    /// </summary>
    public static string? Designation(string? customName, string group, int number) =>
        string.IsNullOrEmpty(customName) || !CameraGroups.IsAssigned(group)
            ? null
            : CameraGroups.Letter(group) + number;

    /// <summary>
    /// The ONE label a camera is referred to by, everywhere a person reads it: a chosen
    /// name first; otherwise the group letter and the number, "A1", while the source is
    /// assigned to a group; otherwise "Unassigned".
    /// </summary>
    public static string DisplayName(string? customName, string group, int number) =>
        !string.IsNullOrEmpty(customName)
            ? customName
            : CameraGroups.IsAssigned(group)
                ? CameraGroups.Letter(group) + number
                : "Unassigned";

    /// <summary>
    /// Resolves number collisions within each assigned group to an order-independent
    /// winner: the first slot by name keeps its number, and every other slot sharing it
    /// is returned with the lowest number still free. Only renumbered slots are returned.
    /// </summary>
    public static List<Slot> ResolveDuplicates(IReadOnlyList<Slot> slots, IEnumerable<int>? additionalUsed = null)
    {
        var result = new List<Slot>();

        // Unassigned slots are never renumbered. Each group is checked on its own, so A1 and B1
        // can coexist.
        foreach (var byGroup in slots.Where(s => CameraGroups.IsAssigned(s.Group)).GroupBy(s => s.Group))
        {
            var used = byGroup.Select(s => s.Number).ToHashSet();
            // Extra numbers count as taken in every group alike.
            if (additionalUsed != null) used.UnionWith(additionalUsed);

            // Sorting case-insensitively, then ordinally, gives the same winner whatever order the
            // slots arrive in.
            foreach (var duplicate in byGroup.GroupBy(s => s.Number)
                         .Where(g => g.Count() > 1)
                         .SelectMany(g => g.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                                          .ThenBy(s => s.Name, StringComparer.Ordinal)
                                          .Skip(1))
                         .ToList())
            {
                // Example: in group A, "alpha" 1, "Beta" 1 and "gamma" 2 leave "alpha" on 1 and
                // renumber "Beta" to 3.
                var replacement = NextAvailable(used);
                // Marks the new number taken so two losers in one group never get the same
                // replacement.
                used.Add(replacement);
                result.Add(duplicate with { Number = replacement });
            }
        }

        return result;
    }

    public sealed record Slot(Guid Id, string Name, string Group, int Number);
}
