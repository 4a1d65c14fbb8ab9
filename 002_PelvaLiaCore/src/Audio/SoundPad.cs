using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Audio;

/// <summary>
/// A soundboard entry. Built-in pads are looped generators that ship with the app and are
/// identified by a stable string rather than a GUID: "I can always regenerate my pink noise" is a
/// different claim than "play ~/Music/foo.wav", and the file one dies when the file moves.
/// Serialization must stay byte-compatible with SwiftSpeak's SoundPad so mixed installs can share
/// one settings.json: its generated Id key is still present, but it is not this model's stable
/// identity.
/// </summary>
public sealed class SoundPad
{
    Guid? _id;

    /// <summary>Stable identity within this model. Legacy generated IDs preserve SwiftSpeak's schema field.</summary>
    public Guid Id
    {
        // Generated once on first read and then kept, so repeated reads return the same value
        // and per-pad state keyed by it is not lost.
        get
        {
            // Generated lazily, so a pad with no stored id gets one on its first read, including
            // the read made when it is serialized.
            if (_id is { } id) return id;
            id = Guid.NewGuid();
            _id = id;
            return id;
        }
        set => _id = value;
    }

    /// <summary>True only when JSON supplied an explicit ID. Built-ins otherwise remain key-only.</summary>
    [JsonIgnore] internal bool HasStoredId => _id.HasValue;

    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public double Volume { get; set; } = 1.0;
    public SoundPadCategory Category { get; set; } = SoundPadCategory.Custom;

    /// <summary>Non-null for built-in pads; the value is also the wire type.</summary>
    public string? BuiltInID { get; set; }

    public string? Bookmark { get; set; }
    public bool Loops { get; set; }
    public bool IsHidden { get; set; }

    [JsonIgnore] public bool IsBuiltIn => BuiltInID != null;

    /// <summary>Keys per-pad state: built-ins by ID so it survives regeneration.</summary>
    [JsonIgnore] public string Key => BuiltInID ?? Id.ToString("D").ToUpperInvariant();

    /// <summary>
    /// Keeps undeclared properties, so the companion app's fields survive a save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
