using System.Text.Json;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using static PelvaLia.Core.Ptz.PresetTransfer;
using PelvaLia.Core.ViewModels.Ptz;

namespace PelvaLia.Core.State;

/// <summary>
/// Exports <see cref="Overlay"/>s as portable presets and installs them back.
/// Stateless beyond the studio reference.
/// </summary>
public sealed class StudioOverlayPresets(Studio studio) : IOverlayPresetSource
{
    /// <summary>Shipped JSON format: stays reader-safe forever.</summary>
    private static readonly JsonSerializerOptions Options = SwiftJson.SettingsOptions;

    /// <summary>
    /// Exports one preset per overlay, of kind "overlay", with the overlay serialized under "json"
    /// and tagged "json.v1".
    /// </summary>
    public IReadOnlyList<Preset> Export() =>
        studio.Overlays.Select(o => new Preset(o.Id, "overlay", o.Name,
            new Dictionary<string, string>
            {
                ["encoding"] = "json.v1",
                ["json"] = JsonSerializer.Serialize(o, Options),
            })).ToList();

    /// <summary>
    /// Ordinal comparison, so names that differ only in case count as different.
    /// </summary>
    public ISet<string> InstalledNames =>
        studio.Overlays.Select(o => o.Name).ToHashSet(StringComparer.Ordinal);

    public bool Apply(Preset preset)
    {
        // Only the "json" entry is read; the "encoding" tag isn't checked.
        if (!preset.Payload.TryGetValue("json", out var json)) return false;
        try
        {
            var overlay = JsonSerializer.Deserialize<Overlay>(json, Options);
            // A JSON literal null deserializes to null and is rejected.
            if (overlay is null) return false;
            // The bytes' id collided with something installed — the upsert
            // must never rewrite an overlay it wasn't asked to.
            if (studio.Overlays.Any(o => o.Id == overlay.Id)) overlay.Id = Guid.NewGuid();
            // Keep the preset's name.
            overlay.Name = preset.Name;
            studio.AddOverlay(overlay);
            return true;
        }
        catch (JsonException) { return false; }
    }
}
