using PelvaLia.Core.Models;

namespace PelvaLia.Core.Creators
{
/// <summary>
/// Linking scenes into a delivery pair.
///
/// <para>The pairing is symmetric, so it is checked from both ends: a scene
/// whose partner does not point back is not paired.
/// </para>
/// </summary>
public static class ScenePairing
{
    /// <summary>The scene this one is delivered alongside, if the pairing is real.</summary>
    public static StudioScene? Paired(StudioScene scene, IEnumerable<StudioScene> scenes)
    {
        // A scene whose pair id is its own id counts as unpaired.
        if (scene.PairedSceneId is not Guid otherId || otherId == scene.Id) return null;
        var other = scenes.FirstOrDefault(s => s.Id == otherId);
        // A partner that points elsewhere, or an id with no matching scene, yields null. With
        // duplicate ids, the first match wins.
        return other?.PairedSceneId == scene.Id ? other : null;
    }

    /// <summary>
    /// The two halves of a paired delivery, always landscape-then-vertical
    /// regardless of which end asked.
    /// </summary>
    public static (StudioScene Landscape, StudioScene? Vertical) LiveHalves(
        StudioScene scene, IReadOnlyList<StudioScene> scenes)
    {
        var other = Paired(scene, scenes);
        if (other is null) return (scene, null);
        // The halves swap only when the asker is vertical and its partner is not. Two vertical or
        // two landscape scenes keep the asker first.
        return ProgrammeTargetInfo.IsVertical(scene.CanvasTarget) && !ProgrammeTargetInfo.IsVertical(other.CanvasTarget)
            ? (other, scene)
            : (scene, other);
    }

    /// <summary>Whether the scene has a real pairing.</summary>
    public static bool IsPaired(StudioScene scene, IReadOnlyList<StudioScene> scenes) =>
        Paired(scene, scenes) is not null;

    /// <summary>Link two scenes as one delivery pair, both directions.</summary>
    public static bool Link(StudioScene a, StudioScene b, IReadOnlyList<StudioScene> scenes)
    {
        if (a.Id == b.Id) return false;
        // Clearing both old pairings first means neither former partner is left pointing back at a
        // or b.
        Unlink(a, scenes);
        Unlink(b, scenes);
        a.PairedSceneId = b.Id;
        b.PairedSceneId = a.Id;
        return true;
    }

    /// <summary>
    /// Unlink both ends. The partner is cleared only when it points back; the
    /// scene's own id is always cleared, one-way or not.
    /// </summary>
    public static void Unlink(StudioScene scene, IReadOnlyList<StudioScene> scenes)
    {
        // A partner that points to some other scene keeps its own link untouched.
        if (scene.PairedSceneId is Guid otherId
            && scenes.FirstOrDefault(s => s.Id == otherId) is { } other
            && other.PairedSceneId == scene.Id)
        {
            other.PairedSceneId = null;
        }
        scene.PairedSceneId = null;
    }

    /// <summary>Ids of scenes carrying a one-way link.</summary>
    public static IReadOnlyList<Guid> BrokenLinks(IReadOnlyList<StudioScene> scenes) =>
        scenes.Where(s => s.PairedSceneId.HasValue && Paired(s, scenes) is null)
              .Select(s => s.Id)
              .ToList();

    /// <summary>
    /// Clear every one-way id. Returns how many were cleared — 0 on a settled
    /// document, so it can run on every load.
    /// </summary>
    public static int RepairBrokenLinks(IReadOnlyList<StudioScene> scenes)
    {
        // The ids are collected in full before anything is cleared, so the loop never changes the
        // sequence it walks.
        var broken = BrokenLinks(scenes);
        foreach (var id in broken)
        {
            // First cannot fail here, because every id came from this same list.
            scenes.First(s => s.Id == id).PairedSceneId = null;
        }
        return broken.Count;
    }
}
}
