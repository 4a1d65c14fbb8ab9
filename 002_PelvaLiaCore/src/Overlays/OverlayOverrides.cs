using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>
/// Per-placement visual property overrides. A scene can restyle a shared overlay without
/// editing it: the <see cref="SceneOverlay.VisualOverrides"/> dictionary is layered over the
/// source overlay before drawing, so every placement carries its own look.
/// </summary>
public sealed class OverlayOverrides
{
    public static string Serialize(Overlay o) =>
        JsonSerializer.Serialize(o, Options);

    /// <summary>
    /// The overlay as this placement sees it: the source with the placement's visual
    /// overrides merged over top, or the source untouched when there are none. The merge
    /// result is memoized per placement so the per-frame draw loop doesn't re-serialize.
    /// </summary>
    public Overlay Effective(Overlay overlay, SceneOverlay placement, out string overlayJson)
    {
        // Set before the early return, so callers get the source's JSON even when no overrides
        // apply.
        overlayJson = Serialize(overlay);
        // A null placement, a non-object value or an empty object returns the source itself and
        // leaves the memo untouched.
        if (placement?.VisualOverrides is not { ValueKind: JsonValueKind.Object } node ||
            !node.EnumerateObject().Any())
            return overlay;
        string raw = node.GetRawText();

        lock (_cache)
        {
            // Hits only when both the source's JSON and the raw override text match what was
            // merged, so editing either one recomputes. The match is on exact text, so the same
            // overrides written in a different order miss.
            if (_cache.TryGetValue(placement.Id, out var hit) &&
                hit.OverlayJson == overlayJson && hit.OverridesJson == raw)
                return hit.Effective;
        }

        // Each override replaces a whole top-level property rather than merging into it: an
        // object-valued override swaps out the entire nested object.
        var root = JsonNode.Parse(overlayJson)!.AsObject();
        foreach (var p in node.EnumerateObject())
            root[p.Name] = JsonNode.Parse(p.Value.GetRawText());
        // A null result falls back to the unmerged source.
        var effective = JsonSerializer.Deserialize<Overlay>(root.ToJsonString(), Options) ?? overlay;

        // The lock is not held during the merge, so two threads can both compute; for the same
        // inputs they store equal results and the last write wins.
        lock (_cache) _cache[placement.Id] = new Entry(overlayJson, raw, effective);
        return effective;
    }

    /// <summary>Drops the memo for one placement (it's gone or its overrides changed).</summary>
    public void Forget(System.Guid placementId)
    {
        lock (_cache) _cache.Remove(placementId);
    }

    /// <summary>Drops memos for placements that no longer exist.</summary>
    public void Prune(IReadOnlySet<System.Guid> livePlacements)
    {
        lock (_cache)
        {
            // ToList snapshots the keys so entries can be removed without changing the dictionary
            // while enumerating it.
            foreach (var key in _cache.Keys.Where(k => !livePlacements.Contains(k)).ToList())
                _cache.Remove(key);
        }
    }

    /// <summary>
    /// Stable identity for an overlay's resolved look — folded into canvas inspector
    /// signatures (so the box snaps when you restyle a shared overlay) and into generated
    /// lower-third fingerprints (so a becoming-visible tick never recomposes when only
    /// content or style changed while it was hidden).
    /// </summary>
    public static string Hash(string text) =>
        System.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);

    /// <summary>
    /// One entry per placement id, guarded by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<System.Guid, Entry> _cache = new();

    private static readonly JsonSerializerOptions Options = SwiftJson.SettingsOptions;

    private sealed record Entry(string OverlayJson, string OverridesJson, Overlay Effective);
}
