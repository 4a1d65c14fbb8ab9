/*
 * Holds the built-in camera movements in three fixed lists, joins them into one catalogue, and
 * filters that catalogue by each movement's own Pack tag. MovementStore sits on top of it and
 * keeps two things: customised copies of movements, keyed by movement id, and endpoint
 * corrections, keyed by source and movement. Resolved lays the edits over the catalogue and adds
 * edits for ids it does not know, leaving out retired ones. Every change made through Set, Reset
 * or SetEndpoint raises Changed. DecodeEdits rebuilds the edits dictionary from JSON.
 */
using System.Text.Json;

namespace PelvaLia.Core.Ptz;

// The built-in movement library, grouped by pack.
public static class MovementLibrary
{
    /// <summary>
    /// Defaults are target preset 1, from 1 to 2, zoom axis, positive direction, speed 0.2, 10
    /// seconds, and no pre-roll or dwell, so each entry below names only what differs.
    /// </summary>
    private static CameraMovement M(
        string id, string name, string summary, MovementPack pack,
        MovementShape shape, int target = 1, int from = 1, int to = 2,
        MovementAxis axis = MovementAxis.Zoom, bool positive = true,
        double speed = 0.2, double seconds = 10, double preRoll = 0, double dwell = 0)
        => new()
        {
            Id = id, Name = name, Summary = summary, Pack = pack, Shape = shape,
            TargetPreset = target, FromPreset = from, ToPreset = to,
            Axis = axis, PositiveDirection = positive,
            Speed = speed, Seconds = seconds,
            PreRollSeconds = preRoll, DwellSeconds = dwell,
        };

    /// <summary>
    /// Which list a movement sits in does not decide its pack: podium_return is listed here but
    /// tagged Base, and Available filters on that tag alone.
    /// </summary>
    public static readonly IReadOnlyList<CameraMovement> Church = new[]
    {
        M("podium_return", "Back to Full-Medium", "Back to the preaching shot from anywhere.",
            MovementPack.Base, MovementShape.Recall, speed: 0.5, seconds: 10),
        M("sermon_push", "Sermon Push", "Slow push on the preacher. Start it once the sermon settles.",
            MovementPack.Base, MovementShape.Crawl, speed: 0.1, seconds: 40),
        M("worship_drift", "Worship Drift", "Very slow pan across the platform during music. No destination.",
            MovementPack.Church, MovementShape.Crawl, axis: MovementAxis.Pan, speed: 0.06, seconds: 60),
        M("congregation_reveal", "Congregation Reveal", "From the platform out to the room. Welcome, baptism, or the close.",
            MovementPack.Church, MovementShape.Traverse, to: 2, speed: 0.25, seconds: 10, dwell: 3),
        M("baptism_tighten", "Baptism Wide to Tight", "Hold wide on the font, then push in at the moment.",
            MovementPack.Church, MovementShape.Traverse, from: 3, to: 4, speed: 0.15, seconds: 10, preRoll: 2),
        M("altar_call_widen", "Altar Call Widen", "Pull back slowly as people come forward, so the frame grows with the response.",
            MovementPack.Church, MovementShape.Crawl, speed: 0.1, seconds: 45, positive: false),
    };

    public static readonly IReadOnlyList<CameraMovement> Creators = new[]
    {
        M("crash_zoom", "Crash Zoom", "A fast zoom onto the face with motion blur, held, then released. Fire it again to release early.",
            MovementPack.Creators, MovementShape.CrashZoom, speed: 0.2, seconds: 10),
        M("breathing_push", "Breathing Push", "A slow push in, then a slow pull back out, back and forth, so a locked camera never feels dead.",
            MovementPack.Base, MovementShape.Crawl, speed: 0.04, seconds: 30),
        M("intro_push", "Intro Push", "Wide to medium as the video opens.",
            MovementPack.Creators, MovementShape.Traverse, to: 2, speed: 0.45, seconds: 10),
        M("two_shot_to_single", "Two-Shot to Single", "From the two-shot to whoever is speaking.",
            MovementPack.Creators, MovementShape.Recall, target: 3, speed: 0.6, seconds: 10),
        M("product_reveal", "Product Reveal", "Slow push onto the product as it is placed or unboxed.",
            MovementPack.Creators, MovementShape.Crawl, speed: 0.12, seconds: 8),
        M("outro_pull", "Outro Pull", "Medium to wide as the video closes.",
            MovementPack.Creators, MovementShape.Traverse, to: 1, from: 2, speed: 0.4, seconds: 10),
    };

    public static readonly IReadOnlyList<CameraMovement> Movie = new[]
    {
        M("slow_push", "Slow Push", "The tension build. Imperceptible per second, unmistakable over a minute.",
            MovementPack.Base, MovementShape.Crawl, speed: 0.08, seconds: 45),
        M("slow_pull", "Slow Pull", "Subject shrinks, space grows. Isolation.",
            MovementPack.Base, MovementShape.Crawl, positive: false, speed: 0.08, seconds: 35),
        M("clean_single", "Clean Single", "Snap to a clean single. The coverage workhorse.",
            MovementPack.Movie, MovementShape.Recall, target: 4, speed: 1, seconds: 10),
        M("tilt_reveal_up", "Tilt Reveal Up", "From a detail up to the full subject or space.",
            MovementPack.Movie, MovementShape.Traverse, from: 5, to: 6, speed: 0.2, seconds: 10),
        M("tilt_reveal_down", "Tilt Reveal Down", "From above down into the scene. The establishing drop.",
            MovementPack.Movie, MovementShape.Traverse, from: 6, to: 5, speed: 0.2, seconds: 10),
        M("establishing_pan", "Establishing Pan", "Wide and slow across a location. The scene-opener.",
            MovementPack.Base, MovementShape.Crawl, axis: MovementAxis.Pan, speed: 0.06, seconds: 30),
        M("dolly_zoom", "Dolly Zoom", "The Vertigo effect. The person holds still while the room behind them rushes in or stretches away.",
            MovementPack.Movie, MovementShape.DollyZoom, speed: 0.2, seconds: 4),
        M("hold", "Hold", "Deliberate stillness. Refuses drift for the duration, so nothing nudges the frame.",
            MovementPack.Base, MovementShape.Hold, speed: 0.2, seconds: 20),
    };

    /// <summary>
    /// Order is Church, then Creators, then Movie, and Resolved keeps this order for the built-in
    /// slots.
    /// </summary>
    public static readonly IReadOnlyList<CameraMovement> BuiltIn = Church.Concat(Creators).Concat(Movie).ToArray();

    /// <summary>
    /// Each filtered case builds a new array on every call, and any pack not matched here returns
    /// the whole catalogue. Creators keeps everything not tagged Movie, so Church-tagged moves
    /// appear under it too.
    /// </summary>
    public static IReadOnlyList<CameraMovement> Available(MovementPack pack) => pack switch
    {
        // The base library plays under every pack, church included.
        MovementPack.Base => BuiltIn.Where(m => m.Pack == MovementPack.Base).ToArray(),
        MovementPack.Church => BuiltIn.Where(m => m.Pack is MovementPack.Base or MovementPack.Church).ToArray(),
        MovementPack.Creators => BuiltIn.Where(m => m.Pack != MovementPack.Movie).ToArray(),
        _ => BuiltIn,
    };

    /// <summary>
    /// Searches only the built-ins, ignoring store edits, and returns null for an unknown id; ids
    /// are compared by ordinal string equality.
    /// </summary>
    public static CameraMovement? Find(string id) => BuiltIn.FirstOrDefault(m => m.Id == id);

    // Movements this build has retired. Edits saved by an older build may still carry them,
    // so they are left out when the movements are resolved.
    public static readonly IReadOnlySet<string> RetiredIds = new HashSet<string> { "punch_in" };
}

// The customised movements, saved once for every layout that uses them:
// tweaking a move should not mean fixing it in each layout separately.
public sealed class MovementStore
{
    /// <summary>
    /// Keyed by movement id, holding the full replacement movement rather than a difference from
    /// the built-in.
    /// </summary>
    private readonly Dictionary<string, CameraMovement> _edits;

    // Endpoint corrections are kept per source under `{SOURCE ID}|{movement id}`,
    // so each camera keeps its own.
    private readonly Dictionary<string, CameraMovementEndpoints> _endpoints;

    public MovementStore(
        IDictionary<string, CameraMovement>? edits = null,
        IDictionary<string, CameraMovementEndpoints>? endpoints = null)
    {
        // The incoming dictionaries are copied, so later changes by the caller do not reach the
        // store, and the copies use the default string comparer whatever comparer the source had.
        _edits = edits is null
            ? new Dictionary<string, CameraMovement>()
            : new Dictionary<string, CameraMovement>(edits);
        _endpoints = endpoints is null
            ? new Dictionary<string, CameraMovementEndpoints>()
            : new Dictionary<string, CameraMovementEndpoints>(endpoints);
    }

    /// <summary>
    /// A live read-only view, so it reflects later Set and Reset calls without needing to be
    /// fetched again.
    /// </summary>
    public IReadOnlyDictionary<string, CameraMovement> Edits => _edits;

    public IReadOnlyDictionary<string, CameraMovementEndpoints> Endpoints => _endpoints;

    /// <summary>
    /// Raised after Set and Reset, and after SetEndpoint only when the stored value actually
    /// changes; the constructor raises nothing.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<CameraMovement> Resolved()
    {
        var builtInIds = MovementLibrary.BuiltIn.Select(b => b.Id).ToHashSet();
        // Each built-in keeps its slot but is swapped for its edit when one exists. For example,
        // edits for sermon_push, punch_in and an unknown custom id give the 20 built-ins with the
        // edited sermon_push in place, then the custom one, and punch_in is dropped.
        var list = MovementLibrary.BuiltIn.Select(b => _edits.TryGetValue(b.Id, out var v) ? v : b).ToList();
        // Movements that are not built in: either ones this build does not know about, or ones
        // that have since been removed from it. Showing the retired ones is what let people
        // fire them and find nothing happened.
        list.AddRange(_edits.Values.Where(v => !builtInIds.Contains(v.Id) && !MovementLibrary.RetiredIds.Contains(v.Id)));
        // Edits that are not built-ins follow in the dictionary's enumeration order.
        return list;
    }

    /// <summary>
    /// Rebuilds the whole resolved list on each call, so an edit wins over the built-in with the
    /// same id.
    /// </summary>
    public CameraMovement? Get(string id) => Resolved().FirstOrDefault(m => m.Id == id);

    // Storing a movement identical to the built-in one removes the
    // customisation, so returning a value to its default leaves a clean
    // file instead of a pointless copy of it.
    public void Set(CameraMovement movement)
    {
        var builtIn = MovementLibrary.Find(movement.Id);
        // Compares with == against the built-in that has the same id; a movement whose id is not
        // built in is always stored.
        if (builtIn is not null && builtIn == movement)
        {
            _edits.Remove(movement.Id);
        }
        else
        {
            _edits[movement.Id] = movement;
        }

        // Raised even when nothing changed, for example when a movement equal to a built-in with
        // no edit is removed again.
        Changed?.Invoke();
    }

    public void Reset(string id)
    {
        // For a built-in id this restores the library version; for any other id it drops the
        // movement from Resolved entirely. Endpoint corrections for the id stay.
        _edits.Remove(id);
        Changed?.Invoke();
    }

    /// <summary>
    /// The Guid is formatted with hyphens and upper-cased, giving for example
    /// 3F2504E0-4F89-11D3-9A0C-0305E82C3301|slow_push, so the key is the same however the Guid was
    /// produced.
    /// </summary>
    public static string EndpointKey(string movementId, Guid sourceId) =>
        sourceId.ToString().ToUpperInvariant() + "|" + movementId;

    // The movement with the endpoints stored for that source applied.
    public CameraMovement? On(CameraMovement movement, Guid sourceId) =>
        movement.Applying(_endpoints.TryGetValue(EndpointKey(movement.Id, sourceId), out var corrected) ? corrected : null);

    // Stores one end of a movement for a source; an unchanged value raises nothing.
    public void SetEndpoint(MovementEndpoint endpoint, bool isStart, string movementId, Guid sourceId)
    {
        var key = EndpointKey(movementId, sourceId);
        // With no entry yet, a fresh endpoints value is the base, and only the chosen end is
        // replaced below.
        var current = _endpoints.TryGetValue(key, out var existing) ? existing : new CameraMovementEndpoints();
        var updated = isStart ? current with { Start = endpoint } : current with { End = endpoint };

        // The equality check applies only when an entry already exists; a first write is always
        // stored and always raises Changed.
        if (_endpoints.TryGetValue(key, out var c2) && c2 == updated)
        {
            return;
        }

        _endpoints[key] = updated;
        Changed?.Invoke();
    }

    /// <summary>
    /// JSON of null gives an empty dictionary, and malformed JSON discards everything and gives an
    /// empty one too. Only JsonException is caught, so a null string still throws.
    /// </summary>
    public static Dictionary<string, CameraMovement> DecodeEdits(string json)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, CameraMovement>>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
