using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Settings;

/// <summary>
/// Every <c>settings.json</c> field the terminal and the companion apps read or write: a C# mirror
/// of <c>AppSettingsCoding.swift</c>. Unknown keys survive decode→encode round-trips, and the
/// legacy control-level migrations run on decode, so one shared file serves all three surfaces.
/// </summary>
public sealed partial class AppSettings
{
    public static IReadOnlyList<SettingKey> PersistedKeys => Keys;

    /// <summary>Each key by its JSON name; a name registered twice keeps its first key.</summary>
    private static Dictionary<string, SettingKey> BuildKeyByName()
    {
        var d = new Dictionary<string, SettingKey>(StringComparer.Ordinal);
        foreach (var k in Keys) d.TryAdd(k.Name, k);
        return d;
    }

    /// <summary>Collects every registered key in registration order, which <see cref="CodingKeyOrder"/> follows.</summary>
    private static List<SettingKey> BuildKeys()
    {
        var b = new List<SettingKey>(460);
        RegisterUi(b);
        RegisterRecording(b);
        RegisterAudio(b);
        RegisterScenes(b);
        RegisterCameras(b);
        RegisterAutoSwitcher(b);
        RegisterHealth(b);
        RegisterLooks(b);
        RegisterPtz(b);
        RegisterStreaming(b);
        RegisterMovements(b);
        RegisterScripture(b);
        RegisterManual(b);
        RegisterWindows(b);
        RegisterTimings(b);
        RegisterNetworkCameras(b);
        RegisterRtspOutput(b);
        RegisterTalker(b);
        // CodingKeyOrder is derived from these keys (it initializes after Keys), so the
        // registration order is the coding-key order.
        for (var i = 0; i < b.Count; i++) b[i].OrderIndex = i;
        return b;
    }

    /// <summary>Keys that need codecs beyond <see cref="Key.Of{T}"/>'s JsonElement conversion.</summary>
    private static void RegisterManual(List<SettingKey> k)
    {
        k.Add(Key.Custom("audioSourceRoles", WriteMode.Always,
            (AppSettings s, JsonElement e, JsonSerializerOptions o) =>
            {
                // A JSON null gives an empty map. Role strings that fail to parse are dropped
                // without a warning.
                var legacy = JsonSerializer.Deserialize<Dictionary<string, string>>(e, o) ?? new();
                var d = new Dictionary<string, AudioSourceRole>();
                foreach (var (key, raw) in legacy)
                    if (SwiftEnumRaw.TryParse(raw, out AudioSourceRole v)) d[key] = v;
                s.AudioSourceRoles = d;
            },
            (s, w, o) =>
            {
                w.WritePropertyName("audioSourceRoles");
                JsonSerializer.Serialize(w, s.AudioSourceRoles, o);  // String keys — matches Swift.
            }));
        k.Add(Key.Of("cameraRoleMembers", s => s.CameraRoleMembers, (s, v) => s.CameraRoleMembers = v,
            WriteMode.Always));
        k.Add(Key.Of("cameraRoles", s => s.LegacyCameraRoles, (s, v) => s.LegacyCameraRoles = v,
            WriteMode.Never));
        k.Add(Key.Of("cameraGroupNames", s => s.LegacyCameraGroupNames,
            (s, v) => s.LegacyCameraGroupNames = v, WriteMode.Never));
    }

    // ===================================================================================
    //  DECODE
    // ===================================================================================

    /// <summary>Parse a settings.json body. The caller owns backup-and-fall-back-to-defaults on
    /// failure (mirroring <c>AppSettings.readSettingsFromDisk</c>).</summary>
    public static AppSettings Decode(
        ReadOnlySpan<byte> utf8, Action<string>? warn = null)
    {
        // JsonDocument.Parse takes memory, not a span, so the bytes are copied first. Comments and
        // trailing commas are tolerated.
        using var doc = JsonDocument.Parse(utf8.ToArray(),
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        return FromElement(doc.RootElement, warn);
    }

    public static AppSettings Decode(string json, Action<string>? warn = null) =>
        Decode(Encoding.UTF8.GetBytes(json), warn);

    /// <summary>Lenient by design: a malformed field takes its default and a warning is logged,
    /// it never discards the rest of the file.</summary>
    public static AppSettings FromElement(JsonElement root, Action<string>? warn = null)
    {
        // Only a non-object root throws. The caller then falls back to defaults.
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("settings.json root must be an object");
        warn ??= _ => { };
        var options = SwiftJson.SettingsOptions;
        // The starting value. When the file has no controlLevel, the migration below replaces it.
        var s = new AppSettings { ControlLevel = PelvaLia.Core.Settings.ControlLevel.Full };

        foreach (var prop in root.EnumerateObject())
        {
            if (KeyByName.TryGetValue(prop.Name, out var key))
                key.Read(s, prop.Value, options, warn);
            else
                // Keys written by a newer Studio survive a decode→encode round-trip untouched.
                // The value is cloned because a JsonElement points into the document, which is
                // disposed at the end of decode.
                (s.UnknownKeys ??= new())[prop.Name] = prop.Value.Clone();
        }

        // Legacy migrations, which also look at which keys the raw root defined.
        s.ApplyLegacyMigrations(root);
        return s;
    }

    /// <summary>Migrations from older file layouts, run once per decode.</summary>
    private void ApplyLegacyMigrations(JsonElement root)
    {
        // If the file never defined controlLevel, segregate the implicit default by the
        // legacy isSimpleMode flag exactly like a pre-facet file.
        if (!root.TryGetProperty("controlLevel", out _))
            ControlLevel = IsSimpleMode ? PelvaLia.Core.Settings.ControlLevel.Basic
                : PelvaLia.Core.Settings.ControlLevel.Full;

        // Lift the legacy scalar delay into the per-input dictionary exactly once, so the first
        // save after this upgrade carries it forward.
        if (AudioSyncOffsetsMs.Count == 0 && AudioSyncOffsetMs != 0)
            AudioSyncOffsetsMs["main"] = AudioSyncOffsetMs;

        // camera-roles-v1 / camera-group-names-v1: fold the 1:1 maps into the membership model.
        if (!root.TryGetProperty("cameraRoleMembers", out _))
        {
            // Each legacy one-to-one role becomes a single-member list.
            var roles = LegacyCameraRoles.ToDictionary(p => p.Key, p => new List<Guid> { p.Value });
            foreach (var (name, ids) in LegacyCameraGroupNames)
            {
                // Group names are upper-cased so they merge with role keys. A "wide" group joins a
                // "WIDE" role.
                var key = name.ToUpperInvariant();
                if (!roles.TryGetValue(key, out var existing)) roles[key] = existing = new();
                // IDs already in the list are skipped.
                existing.AddRange(ids.Where(i => !existing.Contains(i)));
            }
            CameraRoleMembers = roles;
        }

        // companion-heartbeat-half-second-migration-v1: the old 1.0s default becomes 0.5s, once.
        var migrated = root.TryGetProperty("companionHeartbeatHalfSecondMigrated", out var h)
                       && h.ValueKind == JsonValueKind.True;
        // Only an exact 1.0 is lowered. Once the flag has been saved, a 1.0 the user picks later
        // is kept.
        if (!migrated && CompanionHeartbeatSeconds == 1.0) CompanionHeartbeatSeconds = 0.5;
        // Set even when nothing changed, so the next save records that this migration has run.
        CompanionHeartbeatHalfSecondMigrated = true;   // always remember we ran
    }

    // ===================================================================================
    //  ENCODE
    // ===================================================================================

    public void Write(Utf8JsonWriter writer, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var key in Keys)
        {
            // The legacy role maps are rebuilt from CameraRoleMembers on every save, so readers
            // that only know them still see current roles. Values decoded into LegacyCameraRoles
            // and LegacyCameraGroupNames are never written back.
            if (key.Name == "cameraRoles")
            {
                var first = new Dictionary<string, Guid>();
                // Roles with no members are left out. A role with members [A, B] is written as A.
                foreach (var (role, ids) in CameraRoleMembers)
                    if (ids.Count > 0) first[role] = ids[0];
                writer.WritePropertyName("cameraRoles");
                JsonSerializer.Serialize(writer, first, options);
            }
            else if (key.Name == "cameraGroupNames")
            {
                writer.WritePropertyName("cameraGroupNames");
                JsonSerializer.Serialize(writer, CameraRoleMembers, options);
            }
            else
            {
                key.Write(this, writer, options);
            }
        }
        // Unknown keys are written back verbatim.
        if (UnknownKeys != null)
            foreach (var (name, element) in UnknownKeys)
                if (!KeyByName.ContainsKey(name))
                {
                    writer.WritePropertyName(name);
                    element.WriteTo(writer);
                }
        writer.WriteEndObject();
    }

    /// <summary>UTF-8 JSON with the keys in coding-key order, unknown keys last.</summary>
    public byte[] Encode(JsonSerializerOptions? options = null)
    {
        options ??= SwiftJson.SettingsOptions;
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes it, before the stream is copied.
        // Reading the stream inside this block could return truncated JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = options.WriteIndented, IndentSize = 2, NewLine = "\n",
        })) Write(writer, options);
        return stream.ToArray();
    }

    public string ToJson() => Encoding.UTF8.GetString(Encode());

    public Guid CameraId(string name)
    {
        // A saved name wins over the ID derived from the name. If two IDs share a name, the first
        // one enumerated is used.
        foreach (var (id, savedName) in SavedSourceNames)
            if (savedName == name) return id;
        return SourceIdentity.NdiSourceId(name);
    }

    /// <summary>Re-key every name-addressed identity map to the source's stable ID. Existing
    /// ID-keyed entries win. Returns how many entries were migrated.</summary>
    public int MigrateNameKeyedCameraIdentity()
    {
        if (SourceGroupsByName.Count == 0 && SourceCameraNumbersByName.Count == 0) return 0;
        foreach (var (name, group) in SourceGroupsByName)
        {
            var id = CameraId(name);
            // TryAdd keeps existing ID-keyed entries.
            SourceGroups.TryAdd(id, group);
            // Storing the name lets CameraId resolve this name to the same ID later.
            SavedSourceNames.TryAdd(id, name);
        }
        foreach (var (name, number) in SourceCameraNumbersByName)
            SourceCameraNumbers.TryAdd(CameraId(name), number);
        // This counts every by-name entry, including those skipped because an ID entry already
        // existed. Two groups and three numbers give 5.
        var count = SourceGroupsByName.Count + SourceCameraNumbersByName.Count;
        SourceGroupsByName.Clear();
        SourceCameraNumbersByName.Clear();
        return count;
    }

    /// <summary>Renumber assigned, named cameras whose numbers clash. Returns how many slots
    /// were repaired.</summary>
    public int ResolveDuplicateCameraNumbers()
    {
        var slots = new List<CameraNumbering.Slot>();
        // Only cameras with an assigned group, a number and a non-empty saved name take part. All
        // others keep their numbers.
        foreach (var (id, group) in SourceGroups)
            if (CameraGroupExtensions.IsAssigned(group)
                && SourceCameraNumbers.TryGetValue(id, out var n)
                && SavedSourceNames.TryGetValue(id, out var name)
                && name.Length != 0)
                slots.Add(new(id, name, CameraGroupExtensions.Raw(group), n));
        var repaired = CameraNumbering.ResolveDuplicates(slots);
        foreach (var slot in repaired) SourceCameraNumbers[slot.Id] = slot.Number;
        return repaired.Count;
    }
}
