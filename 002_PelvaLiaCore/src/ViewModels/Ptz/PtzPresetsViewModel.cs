using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Drives the 12 preset slots under the joystick and the 4-tile
/// framing pad.
/// <para>
/// A click on a filled tile recalls it, a click on an empty tile
/// saves the camera. A right-click adds Update / Delete options for
/// the filled case; an empty tile only offers Save. The SQUARE
/// preference swaps the rectangular 16:9 preset look for square
/// tiles.
/// </para>
/// </summary>
public sealed class PtzPresetsViewModel : ObservableObject
{
    public PtzPresetsViewModel(Studio studio, PtzController ptz, Guid sourceId)
    {
        _studio = studio;
        _ptz = ptz;
        SourceId = sourceId;
    }

    public Guid SourceId { get; }

    private readonly Studio _studio;
    private readonly PtzController _ptz;

    /// <summary>The camera's fixed positions, 12 of them.</summary>
    public const int SlotCount = 12;

    /// <summary>How many of them the pad shows — the first 1–4.</summary>
    public const int PadSlotCount = 4;

    /// <summary>
    /// Thumbnails are snapshots of the source, so they live with the
    /// view rather than on the preset record. A thumbnail saved in this
    /// session wins over the preset's own ThumbnailData.
    /// </summary>
    public Dictionary<Guid, byte[]> Thumbnails { get; } = new();

    /// <summary>Provides a JPEG snapshot of the current source for a
    /// new preset. Set by the window, which owns rendering and scaling.</summary>
    public Func<Guid, byte[]?>? CaptureThumbnail { get; set; }

    /// <summary>
    /// A thumbnail captured in this session wins over the one stored on the preset. Returns null
    /// when neither exists or the source has no PTZ state.
    /// </summary>
    public byte[]? ThumbnailOf(Guid presetId)
        => Thumbnails.TryGetValue(presetId, out var data) ? data : State?.Presets.FirstOrDefault(p => p.Id == presetId)?.ThumbnailData;

    /// <summary>Fired when slots or thumbnails change.</summary>
    public event Action? Changed;

    /// <summary>Whether the 12 slot tiles render as squares instead of
    /// 16:9 frames. Persisted so the choice survives restart.</summary>
    public bool IsSquare
    {
        // Defaults to square tiles when the preference has never been written.
        get => _studio.Preferences.GetBool(SquareSlotsKey, true);
        set
        {
            _studio.Preferences.SetBool(SquareSlotsKey, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stored preference name. Renaming it drops every user's saved shape choice.
    /// </summary>
    public const string SquareSlotsKey = "ptzPresetSquareSlots";

    /// <summary>Hover text for the 12 slot tiles.</summary>
    public static string HeaderTooltip => PtzText.Get("Click to recall. Long-press to save current position.");

    /// <summary>The hint line under the pad.</summary>
    public static string Hint => PtzText.Get("Click to recall. Long-press to save.");

    public static string ShapeTooltip => PtzText.Get("Show the presets as 16:9 frames or as squares");

    // MARK: - Slot grid for the joystick panel

    PtzSourceState? State => _ptz.State(SourceId);

    /// <summary>
    /// The index is 0-based (0–11). Only the first preset holding that index is returned, and it is
    /// null when the source has no state.
    /// </summary>
    public PtzPresetInfo? PresetAt(int index)
        => State?.Presets.FirstOrDefault(p => p.PresetIndex == index);

    /// <summary>
    /// One slot per preset index. A missing preset still appears as an
    /// empty tile, because the tile is where you save one.
    /// </summary>
    public IReadOnlyList<PresetSlot> Slots
    {
        get
        {
            // Read once, outside the per-slot lambda, so all twelve slots see the same motion
            // settings and running flag.
            var motion = State?.CinematicMotion;
            var running = _ptz.IsMotionActive(SourceId);
            return Enumerable.Range(0, SlotCount).Select(i =>
            {
                var p = PresetAt(i);
                // A role is given only while Cinematic Motion is enabled. A preset that is both
                // start and end shows as Start.
                var role = motion is { Enabled: true }
                    && p is not null
                    && (p.Id == motion.StartPresetId || p.Id == motion.EndPresetId)
                        ? p.Id == motion.StartPresetId ? CinematicSlotRole.Start : CinematicSlotRole.End
                        : CinematicSlotRole.None;
                // The label number is 1-based: slot 0 shows "1". Every slot gets the same running
                // flag.
                return new PresetSlot(i, i + 1, p is not null, p?.Name ?? "", role, running);
            }).ToList();
        }
    }

    /// <summary>The four the pad shows.</summary>
    public IReadOnlyList<PresetSlot> PadSlots => Slots.Take(PadSlotCount).ToList();

    public bool CanUse => _ptz.HasPtzControls(SourceId);

    /// <summary>
    /// A click on a filled tile recalls it at its own speed, a click on
    /// an empty one saves the camera.
    /// </summary>
    public void Tap(int index)
    {
        var p = PresetAt(index);
        // A filled tile recalls at the preset's own stored speed, not the 0.5 default.
        if (p is not null) Recall(index, p.RecallSpeed);
        else Save(index);
    }

    /// <summary>
    /// An explicit speed wins, then the preset's speed. 0.5 is used only when no preset exists at
    /// that index.
    /// </summary>
    public void Recall(int index, float? speed = null)
        => _ptz.RecallPreset(SourceId, index, speed ?? PresetAt(index)?.RecallSpeed ?? 0.5f);

    public void Save(int index)
    {
        // The camera stores the position first. The record and snapshot follow, so a failed
        // capture still leaves a saved position and a preset record.
        _ptz.StorePreset(SourceId, index);
        var data = CaptureThumbnail?.Invoke(SourceId);
        var p = PresetAt(index);
        if (p is null)
        {
            // A new record is named with the 1-based number, so index 2 becomes "Preset 3". It
            // recalls at 0.5.
            _ptz.AddPreset(SourceId, PtzText.Get("Preset %lld", index + 1), index, 0.5f);
            // Re-read so the newly added record's Id is available for the thumbnail.
            p = PresetAt(index);
        }
        if (p is not null && data is not null)
        {
            // Kept in both places: the dictionary for this session's display, the record for
            // persistence.
            Thumbnails[p.Id] = data;
            _ptz.SetPresetThumbnail(SourceId, p.Id, data);
        }
        _studio.TriggerAutosave();
        Raise();
    }

    public void Clear(int index)
    {
        // Removes every preset at this index, including duplicates. With no state the list is
        // empty, yet autosave and change events still fire.
        var p = State?.Presets.Where(p => p.PresetIndex == index).ToList() ?? new List<PtzPresetInfo>();
        foreach (var preset in p)
        {
            Thumbnails.Remove(preset.Id);
            _ptz.RemovePreset(SourceId, preset.Id);
        }
        _studio.TriggerAutosave();
        Raise();
    }

    /// <summary>
    /// Menu items for a slot. <c>destructive</c> lets the caller tint
    /// the delete item red.
    /// </summary>
    public IReadOnlyList<(string Title, bool Destructive)> ContextMenu(int index, bool padStyle)
    {
        // Menu titles use the 1-based number, matching the tile label.
        var n = index + 1;
        if (PresetAt(index) is null)
            return new[] { (padStyle ? PtzText.Get("Add Preset %lld Here", n) : PtzText.Get("Save Current Position"), false) };

        return padStyle
            ? new[] { (PtzText.Get("Update Preset %lld to This Framing", n), false), (PtzText.Get("Delete Preset %lld", n), true) }
            : new[] { (PtzText.Get("Recall Preset %lld", n), false), (PtzText.Get("Update Position"), false), (PtzText.Get("Clear Preset"), true) };
    }

    public string PadTooltip(int index) => PresetAt(index) is null
        ? PtzText.Get("Click to save the current framing here. Right-click for options.")
        : PtzText.Get("Click to recall this preset. Right-click to update or delete it.");

    private void Raise()
    {
        // Slots and PadSlots are computed on each read, so bindings only refresh when told here.
        OnPropertyChanged(nameof(Slots));
        OnPropertyChanged(nameof(PadSlots));
        Changed?.Invoke();
    }
}
