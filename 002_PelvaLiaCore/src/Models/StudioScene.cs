using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Compositing;

namespace PelvaLia.Core.Models;

/// <summary>
/// SCORE's TransitionParameters (StudioScene.swift:8). Unknown member keys
/// (SCORE's synthesized Codable ignores them) round-trip via
/// UnknownKeys.
/// </summary>
public sealed class TransitionParameters
{
    public string? DipColor { get; set; }
    public string? StingerVideoPath { get; set; }
    public byte[]? StingerVideoBookmark { get; set; }
    public double? StingerTransitionPoint { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }
}

/// <summary>Ported wholesale from SCORE (StudioScene.swift).
/// Clone/Duplicate deep-copy via the GH-5 snapshot path, nulling the
/// fields that must not be inherited (pairing link and the cached
/// guest-stage geometry).</summary>
public sealed class StudioScene : IEquatable<StudioScene>
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New Scene";
    public List<SceneSource> Sources { get; set; } = [];
    public List<SceneOverlay> Overlays { get; set; } = [];
    public CameraControllerSettings CameraControllerSettings { get; set; } = new();
    public VisualEffects VisualEffects { get; set; } = new();
    [System.Text.Json.Serialization.JsonConverter(typeof(LenientTransitionTypeConverter))]
    public ProgramTransitionType TransitionType { get; set; } = ProgramTransitionType.Crossfade;
    public double CrossfadeDuration { get; set; }
    public TransitionParameters? TransitionParameters { get; set; }
    private bool? _transitionFollowsDefault;
    public bool TransitionFollowsDefault
    {
        // Derived only when never set, as when the JSON lacked the key. It then follows
        // TransitionType and is true for Crossfade. Once set, later TransitionType changes no
        // longer affect it.
        get => _transitionFollowsDefault ?? TransitionType == ProgramTransitionType.Crossfade;
        set => _transitionFollowsDefault = value;
    }
    public Guid? PairedSceneId { get; set; }
    public List<Guid> AutoSceneSourceIds { get; set; } = [];
    private ProgrammeTarget? _canvasTarget;
    public ProgrammeTarget CanvasTarget
    {
        // With no stored value, a paired scene whose name ends in "(Vertical)" (ordinal,
        // case-sensitive) reads as Portrait. Everything else reads as Landscape.
        get => _canvasTarget ?? (PairedSceneId is not null && Name.EndsWith("(Vertical)", StringComparison.Ordinal)
            ? ProgrammeTarget.Portrait
            : ProgrammeTarget.Landscape);
        set => _canvasTarget = value;
    }
    public Guid? FallbackSceneId { get; set; }

    /// <summary>Sentinel fallback scene ids — deterministic constants shared
    /// with SCORE (`00000000-0000-0000-0000-000000DEFA01` / `…B1AC01`)
    /// rather than Guid.NewGuid(). Neither is stored as an actual scene row.</summary>
    public static readonly Guid DefaultScreenFallbackId = Guid.Parse("00000000-0000-0000-0000-000000DEFA01");
    public static readonly Guid BlackScreenFallbackId = Guid.Parse("00000000-0000-0000-0000-000000B1AC01");
    /// <summary>True for either sentinel — mirrors SCORE's
    /// `StudioScene.isFallbackSentinel` helper (StudioScene.swift:48-49).</summary>
    public static bool IsFallbackSentinel(Guid? id) => id == DefaultScreenFallbackId || id == BlackScreenFallbackId;
    public Guid? NextSceneId { get; set; }
    public ScenePTZAssignment? PtzAssignment { get; set; }
    public string? KeyboardShortcut { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>An admin explicitly flagged this scene as an auto-scene.
    /// Separate from IsLocked — an auto-scene may still be locked against
    /// deletion/reordering.</summary>
    public bool IsAutoScene { get; set; }

    /// <summary>The programme mix's own resting state for push-to-live.
    /// SCORE Archives/StudioScene.swift:234.</summary>
    public bool IsPushedDynamic { get; set; }
    public SceneAudioOverride? AudioOverride { get; set; }
    public byte[]? PreviewImageData { get; set; }
    public JsonElement? GuestStage { get; set; }
    /// <summary>Stable-id breadcrumbs for scenes/layers instantiated from a
    /// template — unknown to SCORE, which round-trips the key untouched.
    /// Null on non-template scenes.</summary>
    public SceneTemplateInfo? TemplateInfo { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    // Auto-scenes are delete-protected unless they target the portrait canvas.
    [JsonIgnore]
    public bool IsDeleteProtected => IsAutoScene && !CanvasTarget.IsVertical();

    /// <summary>
    /// Sets TransitionFollowsDefault to true explicitly so a later TransitionType change doesn't
    /// flip it.
    /// </summary>
    public static StudioScene Create(string name = "New Scene") => new()
    {
        Name = name,
        TransitionFollowsDefault = true,
    };

    /// <summary>Is a given source already in this scene's auto-scene set?
    /// Auto-scene membership is literally just AutoSceneSourceIds — there
    /// is no separate per-source flag on SceneSource, matching SCORE's
    /// own data shape (StudioScene.swift:185).</summary>
    public bool IsSourceInAutoScene(Guid sourceId) => AutoSceneSourceIds.Contains(sourceId);

    /// Add a source to this scene's auto-scene set if it isn't there
    /// already — "assigning an auto-scene" per the spec.
    public void AddSourceToAutoScene(Guid sourceId)
    {
        // Keeps the list free of duplicates for ids added through here. The check is a linear
        // scan.
        if (!AutoSceneSourceIds.Contains(sourceId))
            AutoSceneSourceIds.Add(sourceId);
    }

    /// <summary>
    /// List.Remove drops only the first match.
    /// </summary>
    public void RemoveSourceFromAutoScene(Guid sourceId) => AutoSceneSourceIds.Remove(sourceId);

    /// <summary>Deep copy via the GH-5 encode/decode round trip (what the
    /// programme-scene/preview working copies do) — the "copy" semantics
    /// the preview needs.</summary>
    public StudioScene Clone()
    {
        // The serialize/deserialize round trip shares no lists or nested objects with the
        // original. CanvasTarget and TransitionFollowsDefault are written as resolved values, so
        // the copy holds them explicitly. A derived-Portrait scene therefore stays Portrait after
        // PairedSceneId is cleared.
        var o = SwiftJson.SettingsOptions;
        var copy = JsonSerializer.Deserialize<StudioScene>(JsonSerializer.Serialize(this, o), o)!;
        // A fresh Id is required because Equals and GetHashCode use Id alone, so a copy that kept
        // it would equal the original.
        copy.Id = Guid.NewGuid();
        copy.PairedSceneId = null;
        copy.GuestStage = null;
        return copy;
    }

    public StudioScene Duplicate()
    {
        var c = Clone();
        c.Name = Name + " Copy";
        // Cleared so the duplicate doesn't claim the same shortcut as its source.
        c.KeyboardShortcut = null;
        return c;
    }

    /// <summary>
    /// Identity matches SCORE exactly — UUID only, not value equality — so
    /// `Equals` and `GetHashCode` stay consistent with each other.
    /// </summary>
    public bool Equals(StudioScene? other) => other is not null && other.Id == Id;
    public override bool Equals(object? obj) => Equals(obj as StudioScene);
    /// <summary>
    /// Id is mutable. Changing it while the scene is in a hash set or used as a dictionary key
    /// makes it unfindable there.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}

/// <summary>
/// Stable-id breadcrumbs for scenes/layers instantiated from an approved
/// template — lets instantiated template scenes/layers be told apart from
/// hand-built duplicates by template id rather than by content/name alone.
/// Unknown to SCORE, which round-trips the key untouched.
/// </summary>
public sealed class SceneTemplateInfo
{
    /// <summary>The template this was instantiated from — a SceneTemplate.id.</summary>
    public string TemplateId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string PanelTitle { get; set; } = "";
    /// <summary>The look that actually shipped (after rebalance/fallback),
    /// as a TemplateLook.id — null when none of the template's looks stuck.</summary>
    public string? LookId { get; set; }
    /// <summary>Overlay id of the template's frame layer.</summary>
    public Guid FrameOverlayId { get; set; }
    /// <summary>Source slot n's scene-layer id, or null for a slot that had
    /// no scene-layer template.</summary>
    public List<Guid?> SlotLayerIds { get; set; } = [];
    /// <summary>The effective shape per template slot, parallel to the
    /// template's slots.</summary>
    public List<CameraShape> SlotShapes { get; set; } = [];
    /// <summary>The background overlay id the renderer injected (template
    /// backplate style), or null when the scene has its own background.</summary>
    public Guid? BackgroundOverlayId { get; set; }
}
