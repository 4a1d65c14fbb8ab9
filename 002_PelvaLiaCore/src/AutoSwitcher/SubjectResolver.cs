namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// Resolves the <b>subject name</b> a make names to the saved zone on the camera that covers it.
///
/// Resolution itself is the ordinary match: a name is compared exactly as a zone's own label is
/// (<see cref="PtzPositionedStageZone.AllNames"/>), case- and whitespace-insensitively. This class only
/// decides WHICH saved (camera, zone) a name points at, and between cameras (the order the zones
/// arrive in is arbitrary and no answer may depend on it).
/// </summary>
public static class SubjectResolver
{
    /// <summary>Every (camera, zone) that answers to <paramref name="subject"/> -- including a zone reached ONLY by its alias -- in camera id order.</summary>
    public static List<SubjectFraming> Framings(
        string subject,
        IReadOnlyDictionary<Guid, IReadOnlyList<PtzPositionedStageZone>> zonesByCamera)
    {
        // A blank or all-whitespace subject normalizes to empty and matches nothing, not every
        // zone whose own name is blank.
        var wanted = Normalize(subject);
        if (wanted.Length == 0)
            return new();
        var found = new List<SubjectFraming>();
        foreach (var (camera, zones) in zonesByCamera)
            foreach (var zone in zones)
            {
                // Keeps the zone's own spelling of its first matching name, and adds at most one
                // framing per zone even when label and alias both match.
                var hit = zone.AllNames.FirstOrDefault(n => Normalize(n) == wanted);
                if (hit is not null)
                    found.Add(new SubjectFraming(camera, zone.Id, hit));
            }
        // Sorting by id text removes any dependence on dictionary order; the sort is stable, so
        // zones on one camera keep their listed order.
        return found.OrderBy(f => Key(f.SourceId), StringComparer.Ordinal).ToList();
    }

    /// <summary>Lower-cased, <b>invariant</b>, with runs of whitespace collapsed to one space and the ends trimmed.</summary>
    public static string Normalize(string s) =>
        string.Join(" ", s.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Upper-cased, <b>invariant</b>.</summary>
    private static string Key(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>
    /// The one framing a subject resolves to, when it is on more than one camera: a camera that
    /// ranks higher (<paramref name="rank"/>) beats one that ranks lower, and ties go to the camera
    /// whose id sorts first. Null when nothing has it.
    /// </summary>
    public static SubjectFraming? BestFraming(
        string subject,
        IReadOnlyDictionary<Guid, IReadOnlyList<PtzPositionedStageZone>> zonesByCamera,
        Func<Guid, SubjectCandidateRank> rank)
    {
        SubjectFraming? best = null;
        foreach (var f in Framings(subject, zonesByCamera))
            if (best is null || rank(best.Value.SourceId) < rank(f.SourceId))
                best = f;
        return best;
    }

    /// <summary>
    /// Every subject the built map names, deduplicated across cameras and zones and sorted by its
    /// normalized name. The duplicates matter: one person is often saved on every camera she can
    /// be seen from, and listing her once per camera buries the other names.
    /// </summary>
    public static List<string> AllSubjects(IReadOnlyDictionary<Guid, IReadOnlyList<PtzPositionedStageZone>> zonesByCamera)
    {
        var first = new Dictionary<string, string>();   // normalized -> the first spelling seen
        // Walking cameras in id order fixes which spelling survives: "Stage  Left" and "stage
        // left" become one entry, spelled as on the first-sorted camera.
        foreach (var (_, zones) in zonesByCamera.OrderBy(p => Key(p.Key), StringComparer.Ordinal))
            foreach (var zone in zones)
                foreach (var n in zone.AllNames)
                {
                    var key = Normalize(n);
                    if (!first.ContainsKey(key))
                        first[key] = n;
                }
        return first.Values.OrderBy(Normalize, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Whether <paramref name="alias"/> would make a zone answer to a name another zone on the
    /// SAME camera (other than <paramref name="excludingZone"/>) already answers to. Worth a
    /// warning, not a refusal: two zones can be the same spot seen at two framings.
    /// </summary>
    public static bool AliasCollides(string alias, IReadOnlyList<PtzPositionedStageZone> zonesOnCamera, Guid excludingZone)
    {
        var wanted = Normalize(alias);
        // An empty alias never collides, even with a blank-named zone.
        if (wanted.Length == 0)
            return false;
        // Skipping excludingZone keeps a zone from colliding with its own names while it is
        // edited.
        return zonesOnCamera.Any(z => z.Id != excludingZone && z.AllNames.Any(n => Normalize(n) == wanted));
    }
}
