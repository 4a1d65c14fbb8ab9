using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using System.Text.Json;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>Saves, renames and removes a camera's stage zones on its scene rows. On a PTZ camera each new zone also stores a preset at the current framing.</summary>
public sealed class StageZoneEditor
    {
        private readonly Studio _studio;

        public StageZoneEditor(Studio studio)
        {
            _studio = studio;
        }
        /// <summary>The scene whose rows hold the zones: the active one, else the selected one.</summary>
        private StudioScene? Scene => _studio.ActiveScene ?? (_studio.SelectedSceneId is { } id ? _studio.SceneById(id) : null);

        /// <summary>
        /// Empty when there is no scene, so CanAdd is false and Save returns null.
        /// </summary>
        private IEnumerable<SceneSource> Rows(Guid camera) => Scene?.Sources.Where(s => s.SourceId == camera) ?? [];

        private static IEnumerable<PtzPositionedStageZone> Decode(SceneSource source)
        {
            foreach (var element in source.StageZones)
            {
                PtzPositionedStageZone? zone = null;
                // An entry that fails to parse, or parses to null, is skipped. The next Write of
                // that row drops it, since only decoded zones are written back.
                try { zone = JsonSerializer.Deserialize<PtzPositionedStageZone>(element.GetRawText(), Options); }
                catch (JsonException) { }
                if (zone is not null)
                    yield return zone;
            }
        }

        private SceneSource? RowFor(Guid camera)
        {
            var rows = Rows(camera).ToList();
            // Prefers the row that already holds zones, so new zones join them, then the anchor
            // row, then any row. Null when the camera has no row in the scene.
            return rows.FirstOrDefault(r => r.StageZones.Count > 0) ?? rows.FirstOrDefault(r => r.IsAnchor) ?? rows.FirstOrDefault();
        }

        public IReadOnlyList<PtzPositionedStageZone> Zones(Guid camera) => Rows(camera).SelectMany(Decode).ToList();

        private bool IsPtz(Guid camera) => _studio.Ptz?.IsPtzCapable(camera) == true;

        /// <summary>A zone can be added when the camera has a row in the scene; on a PTZ camera a preset slot must also be free.</summary>
        public bool CanAdd(Guid camera) => RowFor(camera) is not null
            && (!IsPtz(camera) || StageZoneResolution.FirstFreeZoneSlot(Zones(camera).Where(z => z.PresetSlot is not null).Select(z => z.PresetSlot!.Value)) is not null);

        /// <summary>"Zone 1", "Zone 2", ... — the lowest that doesn't collide with a name already in use.</summary>
        public string NextZoneName(Guid camera)
        {
            var used = Zones(camera).Select(z => z.Name).ToHashSet();
            for (var n = 1; n <= 99; n++)
                if (!used.Contains($"Zone {n}")) return $"Zone {n}";
            // Zone 1 to Zone 99 are all taken, so this falls back to a bare name that may repeat.
            return "Zone";
        }

        private void Write(SceneSource row, List<PtzPositionedStageZone> zones)
        {
            // Replaces the row's whole list.
            row.StageZones = zones.Select(z => JsonSerializer.SerializeToElement(z, Options)).ToList();
            _studio.TriggerAutosave();
        }

        public PtzPositionedStageZone? Save(Guid camera, StageZone polygon, Guid? editing = null, string? name = null)
        {
            if (!polygon.IsValid || RowFor(camera) is not { } row) return null;
            var zones = Decode(row).ToList();
            var existing = editing is { } id ? zones.FirstOrDefault(z => z.Id == id) : null;

            int? slot = existing?.PresetSlot;
            if (existing is null && IsPtz(camera))
            {
                // Slots in use are gathered from every row of the camera, so a slot held on
                // another row is not reused.
                slot = StageZoneResolution.FirstFreeZoneSlot(Zones(camera).Where(z => z.PresetSlot is not null).Select(z => z.PresetSlot!.Value));
                if (slot is null) return null; // full — new zones wait for a free one. Re-editing always has one (its own).
                _studio.Ptz!.StorePreset(camera, slot.Value);
            }
            else if (existing?.PresetSlot is { } s && IsPtz(camera))
                _studio.Ptz!.StorePreset(camera, s);   // re-store at the current framing — the zone was drawn at it

            var zone = existing ?? new PtzPositionedStageZone { PresetSlot = slot, Name = name };
            zone.Zone = polygon;
            if (existing is null) zones.Add(zone);
            Write(row, zones);
            // The saved zone becomes the camera's active one, whether it is new or re-edited.
            _studio.Settings.ActiveStageZoneIdsBySource[camera] = zone.Id;
            _studio.SettingsChanged();
            return zone;
        }

        public void Rename(Guid camera, Guid zoneId, string name) => Mutate(camera, zones =>
            zones.ForEach(z => { if (z.Id == zoneId) z.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(); }));

        /// <summary>Remove one zone, or every zone on the camera when <paramref name="zoneId"/> is null.</summary>
        public void Clear(Guid camera, Guid? zoneId = null)
        {
            Mutate(camera, zones =>
            {
                if (zoneId is { } id) zones.RemoveAll(z => z.Id == id);
                else zones.Clear();
            });
            // The active entry goes when every zone is cleared, or when the removed zone was the
            // active one. Otherwise it stays.
            if (_studio.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera, out var active)
                && (zoneId is null || active == zoneId))
            {
                _studio.Settings.ActiveStageZoneIdsBySource.Remove(camera);
                _studio.SettingsChanged();
            }
        }

        private void Mutate(Guid camera, Action<List<PtzPositionedStageZone>> change)
        {
            // Applies the change to every row of the camera. Each row is rewritten and autosaved,
            // even when the change left it as it was.
            foreach (var row in Rows(camera))
            {
                var zones = Decode(row).ToList();
                change(zones);
                Write(row, zones);
            }
        }

        private static readonly JsonSerializerOptions Options = new();
    }
