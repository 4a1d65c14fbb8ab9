using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>Ported wholesale from SCORE (PropertiesProtocol.swift:356).
/// Its Decodable init folds any legacy inline "stageZone" object into the
/// StageZones array when that array is empty (synthesized Codable would
/// skip it) — reproduced in OnDeserialized; the WRITE side drops the key.</summary>
public sealed class SceneSource : IJsonOnDeserialized
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SourceId { get; set; }
    public RectD Frame { get; set; } = new(0, 0, 1920, 1080);
    public bool IsVisible { get; set; } = true;
    public VisualEffects VisualEffects { get; set; } = new();
    public double ZoomLevel { get; set; } = 1.0;
    public List<JsonElement> StageZones { get; set; } = [];
    public string? CameraName { get; set; }
    public RectD? CropRect { get; set; }
    public PerspectiveCorners? Perspective { get; set; }
    public int ZIndex { get; set; }
    public bool IsAnchor { get; set; }
    public bool IsOverride { get; set; }
    public CameraShape Shape { get; set; }
    public LayerBlendMode? BlendMode { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>
    /// The legacy "stageZone" key is always removed from UnknownKeys, so it is never written back.
    /// It becomes a StageZones entry only when that list is still empty and the value is a JSON
    /// object; otherwise it is dropped.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        if (UnknownKeys is null || !UnknownKeys.Remove("stageZone", out var legacyZone)) return;
        if (StageZones.Count == 0 && legacyZone.ValueKind == JsonValueKind.Object)
        {
            // The promoted entry gets a new uppercase id, the form Swift's UUID strings take, plus
            // recallSpeed 0.5, no aliases and isPrivacyZone false.
            var promoted = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                ["zone"] = JsonNode.Parse(legacyZone.GetRawText()),
                ["recallSpeed"] = 0.5,
                ["aliases"] = new JsonArray(),
                ["isPrivacyZone"] = false,
            };
            StageZones.Add(JsonSerializer.SerializeToElement(promoted));
        }
        // Reset to null so a source whose only extra key was stageZone ends up like one decoded
        // with no extras.
        if (UnknownKeys.Count == 0) UnknownKeys = null;
    }
}

/// <summary>An overlay layer placed in a scene, with its own frame.</summary>
public sealed class SceneOverlay
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid OverlayId { get; set; }
    public bool IsVisible { get; set; } = true;
    public int ZIndex { get; set; } = 100;
    public RectD Frame { get; set; }
    public RectD? CropRect { get; set; }
    public PerspectiveCorners? Perspective { get; set; }
    public JsonElement? VisualOverrides { get; set; }
    public AutoSwitcherSceneOverrides? AutoSwitcherOverrides { get; set; }
    /// <summary>Per-scene blend-mode override — null honors the library
    /// Overlay's own mode, matching SCORE
    /// (PropertiesProtocol.swift:411, effectiveBlendMode:438).</summary>
    public LayerBlendMode? BlendMode { get; set; }
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownKeys { get; set; }

    /// <summary>
    /// Null when neither the layer nor the library overlay sets a mode, including when overlay is
    /// null and no override is set.
    /// </summary>
    public LayerBlendMode? EffectiveBlendMode(Overlay? overlay) => BlendMode ?? overlay?.BlendMode;
}
