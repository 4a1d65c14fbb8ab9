using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Exchange of named presets as one human-readable file (JSON, UTF-8, pretty-printed).
///
/// Deliberately a stable, *public* format with its own version number rather than a
/// dump of this program's internal structures. Newer files are refused rather than
/// half-read, because silently skipping fields would drop data the user did not see
/// being dropped.
///
/// Each entry carries a <c>kind</c> and a free-form string <c>payload</c>.
/// </summary>
public static class PresetTransfer
{
    /// <summary>Format version this build writes and understands.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Known kinds.</summary>
    public const string KindOverlay  = "overlay";
    public const string KindMovement = "movement";

    /// <summary>
    /// One preset as it travels. <i>Name</i> is changed on import when it is already taken.
    /// </summary>
    public sealed record Preset(
        Guid Id, string Kind, string Name, Dictionary<string, string> Payload);

    /// <summary>
    /// A decoded file. <i>WrittenBy</i> is informational and never gates anything.
    /// </summary>
    public sealed record Document(
        int Version, DateTimeOffset ExportedAt, string WrittenBy,
        IReadOnlyList<Preset> Presets);

    /// <summary>
    /// Why a file or a particular entry cannot be taken as it stands.
    /// </summary>
    public abstract record Problem
    {
        public sealed record Unreadable(string Detail) : Problem;
        public sealed record FromNewerVersion(int Found, int Supported) : Problem;
        public sealed record EmptyDocument : Problem;
        public sealed record DuplicateId(Guid Id) : Problem;
        public sealed record NameCollision(string Existing) : Problem;
    }

    /// <summary>
    /// The result of checking one file: either the presets to apply, or the problems.
    /// </summary>
    public sealed record Outcome(
        IReadOnlyList<Preset>? Presets,
        IReadOnlyList<(string From, string To)> Renamed,
        IReadOnlyList<Problem> Problems)
    {
        /// <summary>False means nothing from the file may be applied.</summary>
        public bool IsReady => Presets != null;

        public static Outcome Ready(IReadOnlyList<Preset> presets,
            IReadOnlyList<(string From, string To)> renamed)
            => new(presets, renamed, Array.Empty<Problem>());

        public static Outcome Rejected(params Problem[] problems)
            => new(null, Array.Empty<(string, string)>(), problems);
    }

    // GUID text is upper-cased on output.
    private static string U(Guid g) => g.ToString().ToUpperInvariant();

    /// <summary>Serialise. UTF-8, pretty, with the fixed key order a reader would expect.</summary>
    public static byte[] Export(IEnumerable<Preset> presets, string appVersion,
        DateTimeOffset? at = null)
    {
        // Sub-seconds are dropped and the time is converted to UTC: 14:30:05.7+02:00 is written as
        // "12:30:05Z".
        var root = new JsonObject
        {
            ["exportedAt"] = (at ?? DateTimeOffset.UtcNow)
                .UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["presets"]    = new JsonArray(presets.Select(p => (JsonNode)new JsonObject
            {
                ["id"]      = U(p.Id),
                ["kind"]    = p.Kind,
                ["name"]    = p.Name,
                ["payload"] = new JsonObject(p.Payload.Select(kv =>
                    KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            }).ToArray()),
            ["version"]    = CurrentVersion,
            ["writtenBy"]  = appVersion,
        };
        return Encoding.UTF8.GetBytes(PresetTransferBridge.Pretty(root));
    }

    /// <summary>
    /// Decode and check one file against the names already taken.
    /// Renaming colliding presets happens *here* rather than at the caller, so the
    /// choice shown for approval and the choice actually applied cannot come apart.
    /// </summary>
    public static Outcome Validate(byte[] data, ISet<string> existingNames)
    {
        var doc = Parse(data);
        if (doc is null)
            return Outcome.Rejected(new Problem.Unreadable("This is not a preset file this version can read."));
        // The version is checked before emptiness, so an empty file from a newer build reports the
        // version problem.
        if (doc.Version > CurrentVersion)
            return Outcome.Rejected(new Problem.FromNewerVersion(doc.Version, CurrentVersion));
        if (doc.Presets.Count == 0)
            return Outcome.Rejected(new Problem.EmptyDocument());

        // Two presets with the same identifier means the file is corrupt.
        var seen = new HashSet<Guid>();
        // Set.Add returns false on a repeat, so each extra copy adds one problem: an identifier
        // that appears three times yields two DuplicateId entries, all reported together.
        var problems = doc.Presets.Where(p => !seen.Add(p.Id))
            .Select(p => (Problem)new Problem.DuplicateId(p.Id)).ToList();
        if (problems.Count > 0) return Outcome.Rejected(problems.ToArray());

        // This is a copy, so the caller's set is never changed. Names accepted from this file are
        // added to it as well.
        var taken = new HashSet<string>(existingNames);
        var renamed = new List<(string From, string To)>();
        var result  = new List<Preset>();
        foreach (var p in doc.Presets)
        {
            var name = p;
            if (taken.Contains(p.Name))
            {
                // Example: "Wide" and "Wide 2" already exist, so this entry becomes "Wide 3" and
                // the pair ("Wide", "Wide 3") is recorded.
                name = p with { Name = UniqueName(p.Name, taken) };
                renamed.Add((p.Name, name.Name));
            }
            // The name is added even when it was not renamed, so two entries named "Wide" in one
            // file come out as "Wide" and "Wide 2".
            taken.Add(name.Name);
            result.Add(name);
        }
        return Outcome.Ready(result, renamed);
    }

    private static Document? Parse(byte[] data)
    {
        try
        {
            // An array, a scalar or a literal null at the root is not an object, so the file
            // counts as unreadable.
            if (JsonNode.Parse(data) is not JsonObject root) return null;
            // A missing key gives null, and the ! then throws NullReferenceException. A value of
            // the wrong JSON type throws one of the exceptions caught below, so both end as null.
            int version = root["version"]!.GetValue<int>();
            // AssumeUniversal reads a time with no offset as UTC, which matches the 'Z' that
            // Export writes.
            var exported = DateTimeOffset.Parse(root["exportedAt"]!.GetValue<string>(),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            string writtenBy = root["writtenBy"]!.GetValue<string>();

            var list = new List<Preset>();
            foreach (var node in root["presets"]!.AsArray())
            {
                var o = node!.AsObject();
                // Payload values are read as JSON strings.
                var payload = new Dictionary<string, string>();
                foreach (var kv in o["payload"]!.AsObject())
                    payload[kv.Key] = kv.Value!.GetValue<string>();
                list.Add(new Preset(Guid.Parse(o["id"]!.GetValue<string>()), o["kind"]!.GetValue<string>(),
                    o["name"]!.GetValue<string>(), payload));
            }
            return new Document(version, exported, writtenBy, list);
        }
        catch (Exception ex) when (ex is JsonException or NullReferenceException
            or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// <i>name</i>, or <i>name 2</i> / <i>name 3</i> … until free.
    /// </summary>
    public static string UniqueName(string name, ISet<string> taken)
    {
        if (!taken.Contains(name)) return name;
        int n = 2;
        while (taken.Contains($"{name} {n}")) n++;
        return $"{name} {n}";
    }

    /// <summary>One line per problem, worded as consequence rather than diagnosis.</summary>
    public static string Describe(Problem problem) => problem switch
    {
        Problem.Unreadable u => u.Detail,
        Problem.FromNewerVersion v =>
            $"This file was written by a newer version of PelvaLia (format {v.Found}; this " +
            $"build reads {v.Supported}). Update before importing, or presets would be lost " +
            $"without warning.",
        Problem.EmptyDocument => "The file is a valid preset file but contains no presets.",
        Problem.DuplicateId d =>
            $"Two presets in the file share the same identifier ({U(d.Id)[..8]}). The file is " +
            $"inconsistent; nothing was imported.",
        Problem.NameCollision c => $"A preset named \"{c.Existing}\" already exists.",
        _ => ""
    };

    /// <summary>Plural-aware tally, e.g. "2 overlays and 1 camera movement".</summary>
    public static string Summary(string verb, int overlays, int movements)
    {
        var parts = new List<string>();
        if (overlays > 0)  parts.Add(overlays  == 1 ? "1 overlay"       : $"{overlays} overlays");
        if (movements > 0) parts.Add(movements == 1 ? "1 camera movement" : $"{movements} camera movements");
        // Summary("Imported", 2, 1) gives "Imported 2 overlays and 1 camera movement." Zero or
        // negative counts are left out, and if both are left out the result is "Nothing." with no
        // verb.
        return parts.Count == 0 ? "Nothing." : $"{verb} {string.Join(" and ", parts)}.";
    }
}
