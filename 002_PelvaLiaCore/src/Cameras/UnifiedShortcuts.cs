using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Cameras;

/// <summary>One live input a shortcut key can drive. A local camera's stage zone is a
/// separate target because each region has its own (camera, zone) binding.</summary>
public readonly record struct ShortcutTarget(ShortcutTargetType Type, Guid Id, Guid ZoneId = default)
{
    /// <summary>
    /// Camera and Guest use Guid.Empty for ZoneId. Record equality compares all three fields, so
    /// these targets match on Type and Id alone.
    /// </summary>
    public static ShortcutTarget Camera(Guid id) => new(ShortcutTargetType.Camera, id, Guid.Empty);
    public static ShortcutTarget Zone(Guid source, Guid zone) =>
        new(ShortcutTargetType.StageZone, source, zone);
    public static ShortcutTarget Guest(Guid id) => new(ShortcutTargetType.GuestSlot, id, Guid.Empty);

    /// <summary>Stable, round-trippable key for the shortcuts dictionary.</summary>
    public string PersistenceKey => Type switch
    {
        ShortcutTargetType.Camera => "camera:" + Id.ToString("D").ToUpperInvariant(),
        ShortcutTargetType.StageZone => "zone:" + Id.ToString("D").ToUpperInvariant() + ":" +
                                        ZoneId.ToString("D").ToUpperInvariant(),
        _ => "guest:" + Id.ToString("D").ToUpperInvariant()
    };
}

/// <summary>One of the 18 ⌥-modified virtual keys: ⌥1…⌥9 and ⌥⇧1…⌥⇧9.</summary>
public readonly record struct ShortcutKey(int Digit, bool Shift)
{
    /// <summary>The rendered key label, e.g. "⇧3".</summary>
    public string DisplayLabel => (Shift ? "⇧" : "") + Digit;

    /// <summary>1…9 for ⌥1…⌥9, 10…18 for ⌥⇧1…⌥⇧9 — auto-assignment order.</summary>
    public int Ordinal => (Shift ? 9 : 0) + Digit;

    /// <summary>
    /// All 9 unshifted keys come first, then all 9 shifted ones, so All[i].Ordinal == i + 1.
    /// Auto-assignment and the free-key fallback rely on this order.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutKey> All = ((Func<IReadOnlyList<ShortcutKey>>)(() =>
    {
        var keys = new List<ShortcutKey>();
        keys.AddRange(Enumerable.Range(1, 9).Select(d => new ShortcutKey(d, false)));
        keys.AddRange(Enumerable.Range(1, 9).Select(d => new ShortcutKey(d, true)));
        return keys.AsReadOnly();
    }))();

    /// <summary>
    /// This is the inverse of Ordinal for 1…18. For example, 14 gives Digit 5 with Shift, shown as
    /// "⇧5".
    /// </summary>
    public static ShortcutKey FromOrdinal(int ordinal) => ordinal <= 9
        ? new ShortcutKey(ordinal, false)
        : new ShortcutKey(ordinal - 9, true);
}

/// <summary>
/// The shortcut-assignment algorithm — pure logic, no UI and no OS keyboard access.
/// Manual assignments win; every other target gets an automatic key in stable target
/// order while keys are left. One key per target, one target per key.
/// </summary>
public static class UnifiedShortcuts
{
    /// <summary>
    /// Auto-assign ⌥1…⌥9 then ⌥⇧1…⌥⇧9 to the targets, in the given (stable) order.
    /// Anything past 18 is simply left out.
    /// </summary>
    public static Dictionary<ShortcutTarget, ShortcutKey> AutoAssign(IReadOnlyList<ShortcutTarget> targets)
    {
        var result = new Dictionary<ShortcutTarget, ShortcutKey>();
        // The loop stops at whichever list is shorter, so with 20 targets only the first 18 get
        // keys. A target listed twice keeps the later key.
        for (int i = 0; i < targets.Count && i < ShortcutKey.All.Count; i++)
            result[targets[i]] = ShortcutKey.All[i];
        return result;
    }

    /// <summary>
    /// Resolve the flat numbering for the given targets: manual overrides first, then the
    /// auto-assigned key if it is still free, then the remaining free keys in order.
    /// Targets left over once all 18 keys are used get none. No key is ever given two
    /// targets.
    /// </summary>
    public static Dictionary<ShortcutTarget, ShortcutKey> Applying(
        IReadOnlyDictionary<ShortcutTarget, ShortcutKey> overrides,
        IReadOnlyDictionary<ShortcutTarget, ShortcutKey> auto,
        IReadOnlyList<ShortcutTarget> targets)
    {
        var result = new Dictionary<ShortcutTarget, ShortcutKey>();
        var taken = new HashSet<ShortcutKey>();
        // Overrides are taken in target order. If two targets claim the same key, the earlier one
        // wins and the later one falls through to its auto key. Overrides for targets not in the
        // list are ignored.
        foreach (var t in targets)
            if (overrides.TryGetValue(t, out var k) && taken.Add(k))   // manual first
                result[t] = k;
        var unkeyed = new List<ShortcutTarget>();
        foreach (var t in targets.Where(t => !result.ContainsKey(t)))
        {
            // An auto key already taken by an override is refused, and that target moves to the
            // free-key pass.
            if (auto.TryGetValue(t, out var k) && taken.Add(k))
                result[t] = k;
            else
                unkeyed.Add(t);
        }
        // One enumerator is shared across the loop, so each free key is handed out once, in All
        // order.
        var freeKeys = ShortcutKey.All.Where(k => !taken.Contains(k)).GetEnumerator();
        foreach (var t in unkeyed)
        {
            if (!freeKeys.MoveNext()) break;
            result[t] = freeKeys.Current;
        }
        return result;
    }

    /// <summary>
    /// Reassign <paramref name="target"/> to <paramref name="key"/>. A target that already
    /// held <paramref name="key"/> is moved to <paramref name="target"/>'s previous key; if
    /// <paramref name="target"/> had no key, that other target is unbound.
    /// </summary>
    public static Dictionary<ShortcutTarget, ShortcutKey> Reassigning(
        ShortcutTarget target, ShortcutKey key,
        IReadOnlyDictionary<ShortcutTarget, ShortcutKey> assignments)
    {
        var result = new Dictionary<ShortcutTarget, ShortcutKey>(assignments);
        // The type is nullable so that "no key" is distinct from default(ShortcutKey), which is
        // Digit 0 without Shift.
        ShortcutKey? preStepKey = result.TryGetValue(target, out var pre) ? pre : null;
        var guarded = result.Where(kv => kv.Value == key && kv.Key != target)
            .Select(kv => (ShortcutTarget?)kv.Key).FirstOrDefault();
        if (guarded is { } g)
        {
            if (preStepKey is { } keyPre)
                result[g] = keyPre;
            else
                result.Remove(g);           // no previous key to swap to → unbind
        }
        // Example: A has ⌥1 and B has ⌥2. Reassigning(A, ⌥2) leaves A on ⌥2 and B on ⌥1. If A
        // already held the key, nothing else changes.
        result[target] = key;
        return result;
    }

    /// <summary>Which target a key currently drives, if any.</summary>
    public static ShortcutTarget? TargetFor(ShortcutKey key,
        IReadOnlyDictionary<ShortcutTarget, ShortcutKey> assignments)
        => assignments.Where(kv => kv.Value == key).Select(kv => (ShortcutTarget?)kv.Key).FirstOrDefault();
}
