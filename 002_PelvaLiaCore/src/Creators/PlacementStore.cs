using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Companion.Director;

namespace PelvaLia.Core.Creators
{
    /// <summary>
    /// Reading <c>support.studioPlacement</c>, the way the answering URLs
    /// read it: element by element, skipping what a newer build wrote rather
    /// than capping the array. The element is the on-disk shape — an object
    /// with <c>sourceName</c>, so a camera placement is addressable by name
    /// and one mistyped element costs a placement, not all of them.
    /// </summary>
    public static class PlacementStore
    {
        /// <summary>Lenient on the same grounds as the settings: a placement
        /// hand-edited to say <c>"y": "7"</c> still lands 7.</summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>
        /// Input order is kept and duplicate names are all kept; GlanceFor uses the first. An empty
        /// input gives an empty list.
        /// </summary>
        public static IReadOnlyList<CameraPlacement> Cameras(IEnumerable<JsonElement> raw)
        {
            var out_ = new List<CameraPlacement>();
            foreach (var element in raw)
            {
                // An element that is not an object, has no sourceName, or has a non-string
                // sourceName is dropped before any deserialising.
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.TryGetProperty("sourceName", out var name) ||
                    name.ValueKind != JsonValueKind.String) continue;
                try
                {
                    // Only this element is lost when it fails to deserialise; the rest of the
                    // array still loads.
                    var placement = JsonSerializer.Deserialize<CameraPlacement>(element, Options);
                    if (placement != null) out_.Add(placement);
                }
                catch (JsonException) { }
            }
            return out_;
        }

        /// <summary>The cameras as the array the API returns and the Studio
        /// re-saves: every field, owner included, so the field is written the
        /// same whether the owner or the Studio wrote it.</summary>
        public static List<JsonElement> Encode(IEnumerable<CameraPlacement> placements) =>
            placements.Select(p => JsonSerializer.SerializeToElement(p)).ToList();

        /// <summary>The presenter, defaulted where the field never got one —
        /// the answering URL composes the same record, so the serving leg and
        /// the Studio's own glance always agree about which presenter this is.</summary>
        public static PresenterPlacement Presenter(JsonElement? raw)
        {
            // A missing value, a JSON null, an array or a scalar all give the default presenter.
            if (raw is not { ValueKind: JsonValueKind.Object } element) return new PresenterPlacement();
            try
            {
                // Unlike cameras, one malformed field here costs the whole presenter record, which
                // falls back to defaults.
                return JsonSerializer.Deserialize<PresenterPlacement>(element, Options) ?? new PresenterPlacement();
            }
            catch (JsonException)
            {
                return new PresenterPlacement();
            }
        }

        /// <summary>The presenter as the <c>support.studioPresenter</c> value
        /// the answering URL composes: every field, so the Studio re-saves what
        /// it read and the typed health check sees a whole record instead of
        /// rejecting the write on the fields it did not send.</summary>
        public static JsonElement Encode(PresenterPlacement p) => JsonSerializer.SerializeToElement(p);

        /// <summary>The Director's glance at the named source, where the host
        /// has placed its camera. Null where it has not.</summary>
        public static DirectorGlance? GlanceFor(
            IReadOnlyList<CameraPlacement> cameras, PresenterPlacement presenter, string sourceName)
        {
            // Matching is ordinal and case-sensitive, and the first camera with the name wins.
            var camera = cameras.FirstOrDefault(c => c.SourceName == sourceName);
            if (camera == null) return null;
            var glance = CameraGlanceMath.Glance(presenter, camera);
            return new DirectorGlance(glance.Phrase, glance.DirectionRaw, camera.CustomCue);
        }
    }
}
