/*
 * Decides which optional camera workloads to ease off or bring back when the thermal level changes
 * or the machine goes idle, and writes the matching status text. Both planners rank workloads
 * through MitigationOrder, which keeps only running workloads that are not yet shed, highest
 * pixels per second first. Callers pass in what is already shed and get back a MitigationDecision
 * listing what to shed now and what to restore. Restores are taken from the end of the shed list
 * and returned last entry first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras;

public static class ThermalLevelNames
{
    public static string DisplayName(ThermalLevel l) => l switch
    {
        ThermalLevel.Nominal  => "Normal",
        ThermalLevel.Fair     => "Warm",
        ThermalLevel.Serious  => "Hot",
        _                     => "Very Hot",
    };
}

public static class ThermalMitigationNames
{
    public static string Raw(ThermalMitigation m) => m switch
    {
        ThermalMitigation.FrameIntelligence => "frameIntelligence",
        ThermalMitigation.CameraPreviews    => "cameraPreviews",
        ThermalMitigation.ProgramPreview    => "programPreview",
        _                                   => "autoSwitcherAnalysis",
    };

    public static string DisplayName(ThermalMitigation m) => m switch
    {
        ThermalMitigation.FrameIntelligence => "picture analysis",
        ThermalMitigation.CameraPreviews    => "camera preview quality",
        ThermalMitigation.ProgramPreview    => "Program Output preview quality",
        _                                   => "AutoSwitcher analysis detail",
    };
}

public readonly record struct ThermalCandidate(
    ThermalMitigation Mitigation,
    double EstimatedPixelsPerSecond,
    bool IsRunning);

public sealed record MitigationDecision(
    IReadOnlyList<ThermalMitigation> Shed,
    IReadOnlyList<ThermalMitigation> Restore)
{
    /// <summary>
    /// Shared instance with two empty lists, returned when nothing should change.
    /// </summary>
    public static readonly MitigationDecision None =
        new([], []);

    public bool IsNoOp => Shed.Count == 0 && Restore.Count == 0;
}

internal static class MitigationOrder
{
    /// <summary>
    /// Ties sort by ordinal raw name, so two workloads both at 5 pixels per second always put
    /// CameraPreviews ("cameraPreviews") before ProgramPreview ("programPreview").
    /// </summary>
    public static List<ThermalCandidate> ShedOrder(
        IEnumerable<ThermalCandidate> candidates,
        IReadOnlyCollection<ThermalMitigation> alreadyShed) =>
        candidates
            .Where(c => c.IsRunning && !alreadyShed.Contains(c.Mitigation))
            .OrderByDescending(c => c.EstimatedPixelsPerSecond)
            .ThenBy(c => ThermalMitigationNames.Raw(c.Mitigation), StringComparer.Ordinal)
            .ToList();
}

public static class ThermalMitigationPlan
{
    public static MitigationDecision Decide(
        ThermalLevel previous,
        ThermalLevel current,
        IReadOnlyList<ThermalMitigation> alreadyShed,
        IReadOnlyList<ThermalCandidate> candidates)
    {
        // Back at nominal, everything shed comes back at once, whatever the previous level was.
        if (current == ThermalLevel.Nominal)
        {
            return new MitigationDecision([], alreadyShed.Reverse().ToList());
        }
        // Enum subtraction gives the number of levels moved: each level up sheds one more workload
        // and each level down restores one.
        var change = current - previous;
        if (change == 0)
        {
            return MitigationDecision.None;
        }
        if (change > 0)
        {
            // Capped by the eligible count, so rising two levels with only one running, unshed
            // candidate sheds just that one.
            var steps = Math.Min(change, MitigationOrder.ShedOrder(candidates, alreadyShed).Count);
            var shed = MitigationOrder.ShedOrder(candidates, alreadyShed)
                .Take(steps).Select(c => c.Mitigation).ToList();
            return new MitigationDecision(shed, []);
        }
        // Restores the tail of alreadyShed, last entry first: with [A, B, C] and a drop of two
        // levels, Skip(1) leaves [B, C] and the result is [C, B].
        var restoreSteps = Math.Min(-change, alreadyShed.Count);
        var restore = alreadyShed
            .Skip(Math.Max(0, alreadyShed.Count - restoreSteps))
            .Reverse()
            .ToList();
        return new MitigationDecision([], restore);
    }

    public static string Describe(
        ThermalLevel level,
        IReadOnlyList<ThermalMitigation> shed,
        IReadOnlyList<ThermalMitigation> justShed,
        IReadOnlyList<ThermalMitigation> justRestored)
    {
        // An empty shed list is checked before justShed and justRestored, so a full restore always
        // reads as cooled down.
        if (shed.Count == 0)
        {
            return "This Mac has cooled down. Everything is back to your settings.";
        }
        if (justShed.Count > 0)
        {
            var names = string.Join(", ", justShed.Select(ThermalMitigationNames.DisplayName));
            // Level names are lowercased for use mid-sentence, so the fallback "Very Hot" reads as
            // "running very hot".
            return $"This Mac is running {ThermalLevelNames.DisplayName(level).ToLowerInvariant()}."
                + $" Eased off {names} to bring the temperature down."
                + " The recording, the stream and what goes on air are untouched.";
        }
        // Reached only when something is still shed and nothing new was shed this round.
        var restored = string.Join(", ", justRestored.Select(ThermalMitigationNames.DisplayName));
        return $"Cooling down — {restored} is back to your settings.";
    }
}

public static class IdleMitigationPlan
{
    public static MitigationDecision Decide(
        bool isIdle,
        IReadOnlyList<ThermalMitigation> alreadyShed,
        IReadOnlyList<ThermalCandidate> candidates)
    {
        // Leaving idle restores everything in reverse order, the same way a return to nominal
        // does.
        if (!isIdle)
        {
            return new MitigationDecision([], alreadyShed.Reverse().ToList());
        }
        // While idle, a non-empty shed list means the idle shed already happened, so repeated idle
        // ticks change nothing.
        if (alreadyShed.Count > 0)
        {
            return MitigationDecision.None;
        }
        // With nothing shed yet, every running candidate is shed at once, in ShedOrder ranking.
        return new MitigationDecision(
            MitigationOrder.ShedOrder(candidates, alreadyShed).Select(c => c.Mitigation).ToList(),
            []);
    }

    public static string Describe(IReadOnlyList<ThermalMitigation> shed)
    {
        if (shed.Count == 0)
        {
            return "Someone is back at this Mac. Everything is back to your settings.";
        }
        var names = string.Join(", ", shed.Select(ThermalMitigationNames.DisplayName));
        return $"Nobody appears to be at this Mac right now. Eased off {names} to save power."
            + " The recording, the stream and what goes on air are untouched.";
    }
}
