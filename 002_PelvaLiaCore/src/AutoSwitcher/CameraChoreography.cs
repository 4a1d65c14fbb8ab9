using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Pure logic for camera choreography - no UI, no daw-core, fully testable.
/// </summary>
public static class CameraChoreography
{
    /// <summary>The kind of movement a candidate carries out.</summary>
    public enum ActionKind
    {
        Cut,
        RecallPreset,
        RunMovement,
        SlowZoom,
        SlowPan,
    }

    /// <summary>
    /// One live command. <see cref="Positive"/> says which way a slow zoom or pan
    /// goes (in/out, right/left) and is not used by the other kinds.
    /// </summary>
    public readonly record struct Action(
        ActionKind Kind,
        Guid SourceId,
        int Preset = 0,
        string? MovementId = null,
        bool Positive = false);

    /// <summary>
    /// One thing the model may choose: an action, and what choosing it means in
    /// words a person can hear read back before anything happens.
    /// </summary>
    public sealed record Candidate(Action Action, string Description);

    /// <summary>One camera, as <c>cameras</c> describes it.</summary>
    public sealed record CameraInfo(
        Guid Id,
        string Name,
        IReadOnlyList<int> Presets,
        bool CanZoom,
        bool CanPan,
        bool CanRunMovements);

    /// <summary>One movement, as <c>movements</c> describes it.</summary>
    public sealed record MovementInfo(string Id, string Name);

    /// <summary>
    /// The ordering candidate numbers name items by: numeral runs by value
    /// (<c>camera-1</c> before <c>camera-2</c> before <c>camera-10</c>), the
    /// rest of the name character by character, ignoring case.
    /// </summary>
    public static int StandardCompare(string a, string b)
    {
        // i walks a and j walks b separately, because a numeral run can be a different length in
        // each name.
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                // Numeral runs compare by value, so "camera-2" precedes
                // "camera-10" the way a person numbers a rig. Measured by
                // where the digits stop rather than parsed, so a number of
                // any length compares without overflowing.
                int startA = i, startB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are dropped so "07" and "7" count as the same run. A run of only
                // zeros becomes empty and ranks below any other number.
                string na = a[startA..i].TrimStart('0');
                string nb = b[startB..j].TrimStart('0');
                // With the zeros gone, a longer run is the bigger number, so "10" beats "9" on
                // length alone.
                if (na.Length != nb.Length)
                    return na.Length.CompareTo(nb.Length);
                // The runs are the same length here, so ordinal digit order is numeric order.
                int cmp = string.CompareOrdinal(na, nb);
                if (cmp != 0)
                    return cmp;
                // Both indices already sit past their runs, so the loop resumes on the next
                // character.
                continue;
            }

            // Compares one character at a time under the current culture, ignoring case, so "Cam"
            // and "cam" tie here.
            int c = string.Compare(
                a[i].ToString(), b[j].ToString(),
                StringComparison.CurrentCultureIgnoreCase);
            if (c != 0)
                return c;
            i++;
            j++;
        }

        // What is left decides: a name that is a prefix of the other sorts first. Names equal up
        // to case or leading zeros, like "cam07" and "CAM7", return 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>
    /// The candidate list for what the rig can do right now: for each camera,
    /// ordered by name, its cut, its presets and its slow moves; then, for each
    /// camera that can run movements, every movement ordered by name.
    /// </summary>
    public static List<Candidate> Candidates(
        IReadOnlyList<CameraInfo> cameras,
        IReadOnlyList<MovementInfo> movements)
    {
        var list = new List<Candidate>();

        // OrderBy is stable, so cameras whose names compare equal keep their input order.
        var ordered = cameras
            .OrderBy(c => c.Name, Comparer<string>.Create(StandardCompare))
            .ToList();

        // Each camera gives one cut, each preset, then its zoom pair and its pan pair. With
        // presets {3, 1}, zoom and pan, that is 7 entries: cut, preset 1, preset 3, push in, pull
        // out, pan right, pan left.
        foreach (var c in ordered)
        {
            list.Add(new Candidate(
                new Action(ActionKind.Cut, c.Id),
                $"Cut to {c.Name}"));

            // A preset listed twice is offered twice.
            foreach (var preset in c.Presets.OrderBy(p => p))
            {
                list.Add(new Candidate(
                    new Action(ActionKind.RecallPreset, c.Id, Preset: preset),
                    $"{c.Name} — recall preset {preset}"));
            }

            if (c.CanZoom)
            {
                list.Add(new Candidate(
                    new Action(ActionKind.SlowZoom, c.Id, Positive: true),
                    $"{c.Name} — slow push in"));
                list.Add(new Candidate(
                    new Action(ActionKind.SlowZoom, c.Id, Positive: false),
                    $"{c.Name} — slow pull out"));
            }

            if (c.CanPan)
            {
                list.Add(new Candidate(
                    new Action(ActionKind.SlowPan, c.Id, Positive: true),
                    $"{c.Name} — slow pan right"));
                list.Add(new Candidate(
                    new Action(ActionKind.SlowPan, c.Id, Positive: false),
                    $"{c.Name} — slow pan left"));
            }
        }

        // Sorted once here and reused for every camera below.
        var movementsOrdered = movements
            .OrderBy(m => m.Name, Comparer<string>.Create(StandardCompare))
            .ToList();

        // Movements come after every camera's own entries, one entry per movement-capable camera
        // per movement. Two such cameras and 4 movements add 8 entries.
        foreach (var c in ordered.Where(c => c.CanRunMovements))
        {
            foreach (var m in movementsOrdered)
            {
                list.Add(new Candidate(
                    new Action(ActionKind.RunMovement, c.Id, MovementId: m.Id),
                    // Self-contained for the same reason a preset is: once
                    // movements are offered to more than one camera, a bare
                    // "run movement show intro" names none of them.
                    c.Name + " — run movement \"" + m.Name + "\""));
            }
        }

        return list;
    }

    /// <summary>The numbered list a pilot plane is offered each turn.</summary>
    public static string NumberedList(IReadOnlyList<Candidate> candidates)
        => NumberedChoice.Numbered(candidates.Select(c => c.Description));

    /// <summary>
    /// The candidates a reply names by number.
    /// </summary>
    public static List<Candidate> Resolve(string? answer, IReadOnlyList<Candidate> candidates)
        => NumberedChoice.Resolve(answer, candidates, true)
            .Select(r => r.Item1)
            .ToList();

    /// <summary>
    /// <paramref name="chosen"/>, written out in the order given, so the holder
    /// sees what the answer became before anything runs.
    /// </summary>
    public static string Readback(IReadOnlyList<Candidate> chosen)
        => chosen.Count == 0
            ? "Nothing matched anything this rig can do right now."
            : string.Join("\n",
                chosen.Select((c, i) => $"{i + 1}. {c.Description}"));
}
