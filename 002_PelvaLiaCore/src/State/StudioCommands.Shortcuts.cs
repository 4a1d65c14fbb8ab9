/*
 * Builds the ordered list of targets a number key can reach: assigned, non-graphic cameras, then
 * each of those cameras' stage zones, then guest slots. It auto-assigns keys to them and lays
 * saved overrides from settings on top. A pressed ordinal is then turned into a camera cut, a zone
 * recall or a guest cut. Zone cuts on PTZ cameras wait for the move to settle, and a generation
 * counter drops stale waits. Overrides persist as small JSON objects keyed by each target's
 * persistence key, and reassigning a key moves the displaced target onto the old key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Control;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Models;
using PelvaLia.Core.Sports;
using PelvaLia.Core.Guests;

namespace PelvaLia.Core.State;

public sealed partial class StudioCommands
{
    /// <summary>
    /// Order matters: AutoAssign sees cameras first, then zones grouped by camera in camera order,
    /// then guest slots. Zones are listed only for cameras that passed the group and
    /// graphic-content filter.
    /// </summary>
    public IReadOnlyList<ShortcutTarget> ShortcutTargets()
    {
        var cameras = S.Cameras.Where(c => c.Group.IsAssigned() && !c.IsGraphicContent)
            .Select(c => c.Id).ToList();
        var result = cameras.Select(ShortcutTarget.Camera).ToList();
        var zones = StageZonesByCamera();
        foreach (var camera in cameras)
            if (zones.TryGetValue(camera, out var across))
                result.AddRange(across.Select(
                    z => ShortcutTarget.Zone(camera, z.Id)));
        result.AddRange(GuestSlotsInOrder().Select(
            slot => ShortcutTarget.Guest(slot.Id)));
        return result;
    }

    /// <summary>Every guest slot, in display order — empty slots included, so a
    /// shortcut or key can be reserved for a guest who is not in the room yet.
    /// Gated on the module for the same reason the tiles are.</summary>
    private IEnumerable<GuestSlot> GuestSlotsInOrder()
    {
        // Yields nothing when the guest service was never created or the remoteGuests module is
        // locked, so no guest targets exist then.
        if (S.GuestsIfCreated is not { } guests || !S.ModuleUnlocked("remoteGuests"))
            return [];
        return guests.Slots.Slots.OrderBy(slot => slot.Number);
    }

    /// <summary>
    /// The display number comes first and the invitee name follows after a space. An unnamed slot
    /// shows just its number, and an unknown slot id gives an empty string.
    /// </summary>
    private string GuestSlotName(Guid slotId)
    {
        var slot = S.GuestsIfCreated?.Slots.Slot(slotId);
        if (slot is null) return "";
        var name = slot.Invitee.Name;
        return name.Length > 0 ? $"{slot.DisplayNumber} {name}" : slot.DisplayNumber;
    }

    /// <summary>Targets with saved overrides applied, and the dupes healed.</summary>
    public IReadOnlyDictionary<ShortcutTarget, ShortcutKey> ShortcutAssignments()
    {
        var targets = ShortcutTargets();
        var auto = UnifiedShortcuts.AutoAssign(targets);
        var saved = S.Settings.ShortcutAssignmentOverrides;
        // With no overrides the automatic map is returned as-is, without going through Applying.
        if (saved.Count == 0) return auto;

        var overrides = new Dictionary<ShortcutTarget, ShortcutKey>();
        // Only saved entries matching a current target are read. Entries for vanished targets stay
        // in settings but are ignored, and entries ReadKey rejects are dropped here.
        foreach (var target in targets)
            if (saved.TryGetValue(target.PersistenceKey, out var element)
                && ReadKey(element) is { } key)
                overrides[target] = key;
        return UnifiedShortcuts.Applying(overrides, auto, targets);
    }

    /// <summary>
    /// Accepts only an object whose digit is an integer from 1 to 9. {"digit":4} gives unshifted 4,
    /// {"digit":4,"shift":true} gives shifted 4, and {"digit":0} gives null. Shift counts only as a
    /// literal JSON true.
    /// </summary>
    private static ShortcutKey? ReadKey(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty("digit", out var digit)
            || !digit.TryGetInt32(out var number) || number is < 1 or > 9) return null;
        return new ShortcutKey(number, e.TryGetProperty("shift", out var shift)
                                       && shift.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Writes the same two-property shape that ReadKey reads back.
    /// </summary>
    private static JsonElement WriteKey(ShortcutKey k) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, object>
        {
            ["digit"] = k.Digit, ["shift"] = k.Shift,
        });

    /// <summary>
    /// Looks up the id as a camera first, then as a guest slot, since CutToGuestSlot puts slot ids
    /// into CommandOverrideSourceId. Returns null when neither target holds a key.
    /// </summary>
    public string? ShortcutLabelForCamera(Guid id)
    {
        var all = ShortcutAssignments();
        if (!all.TryGetValue(ShortcutTarget.Camera(id), out var key)
            && !all.TryGetValue(ShortcutTarget.Guest(id), out key))
            return null;
        return key.DisplayLabel;
    }

    /// <summary>Every assignable target with its current key (settings pickers).</summary>
    public IReadOnlyList<ShortcutRow> ShortcutRows()
    {
        var assignments = ShortcutAssignments();
        // Zone names are keyed by zone id alone across all cameras, and a null name becomes an
        // empty string.
        var zoneNames = StageZonesByCamera()
            .SelectMany(p => p.Value.Select(z => (Zone: z.Id, Name: z.Name ?? "")))
            .ToDictionary(x => x.Zone, x => x.Name);
        return ShortcutTargets().Select(t =>
        {
            var name = t.Type switch
            {
                ShortcutTargetType.Camera => CameraLabel(t.Id),
                ShortcutTargetType.GuestSlot => GuestSlotName(t.Id),
                _ => zoneNames.GetValueOrDefault(t.ZoneId, "")
            };
            // Anything that is neither camera nor zone is labelled Guest.
            var kind = t.Type switch
            {
                ShortcutTargetType.Camera => "Camera",
                ShortcutTargetType.StageZone => "Zone",
                _ => "Guest",
            };
            return new ShortcutRow(t, name, kind,
                assignments.TryGetValue(t, out var key) ? key : null);
        }).ToList();
    }

    /// <summary>
    /// Swaps rather than duplicates. If A holds 2 and B holds 5, giving A key 5 saves 5 for A and 2
    /// for B. If A held no key, B's override is removed instead, so B falls back to whatever the
    /// automatic assignment gives it. Only the first other holder of the key is moved.
    /// </summary>
    public void ReassignShortcut(ShortcutTarget target, ShortcutKey key)
    {
        var all = ShortcutAssignments();
        ShortcutKey? previous = all.TryGetValue(target, out var current) ? current : null;
        var taken = all.Where(kv => kv.Value == key && kv.Key != target)
                       .Select(kv => (ShortcutTarget?)kv.Key).FirstOrDefault();
        var saved = S.Settings.ShortcutAssignmentOverrides;
        saved[target.PersistenceKey] = WriteKey(key);
        if (taken is { } other)
        {
            if (previous is { } p) saved[other.PersistenceKey] = WriteKey(p);
            else saved.Remove(other.PersistenceKey);
        }
        S.SettingsChanged();
    }

    /// <summary>Activate the target at `ordinal`, whatever it is — so a switcher
    /// memorises "Truck", not the bare key 5, and the same zone is the same number
    /// from every entry point.</summary>
    public bool ActivateShortcut(int ordinal)
    {
        // The ordinal is mapped to a key and then to whichever target currently owns it, so the
        // same press follows reassignments. It returns false when no target owns the key.
        if (UnifiedShortcuts.TargetFor(ShortcutKey.FromOrdinal(ordinal), ShortcutAssignments())
                is not { } target) return false;
        switch (target.Type)
        {
            case ShortcutTargetType.Camera:
                // Cutting the overriding shot a second time steps back. Either cut takes down a
                // default screen the operator raised, as switch_camera does.
                S.CommandOverrideSourceId = S.CommandOverrideSourceId == target.Id
                    ? null : target.Id;
                S.Fallback.SetLive();
                S.Changed();
                return true;

            // Reports handled even when the zone is no longer found; nothing happens then.
            case ShortcutTargetType.StageZone:
                if (StageZonesByCamera().TryGetValue(target.Id, out var zones)
                    && zones.FirstOrDefault(z => z.Id == target.ZoneId) is { } zone)
                    ArmZoneShortcut(target.Id, zone);
                return true;

            case ShortcutTargetType.GuestSlot:
                return CutToGuestSlot(target.Id);
        }
        return false;
    }

    /// <summary>Recalls the zone, then cuts once the camera settles on it; a
    /// further shortcut cancels the wait.</summary>
    private void ArmZoneShortcut(Guid camera, PtzPositionedStageZone zone)
    {
        // Each arming bumps the counter, and the continuation checks it, so any later arming
        // silently supersedes a wait still pending.
        var generation = ++_zoneArmGeneration;
        var ptz = S.Ptz;
        var canFollow = zone.PresetSlot.HasValue && (ptz?.IsPtzCapable(camera) ?? false);

        // Already on air: there is nothing to cut, so the zone turns on now.
        if (canFollow && S.OnAirSourceIds().Contains(camera))
        {
            RecallZone(camera, zone);
            return;
        }

        // A fixed camera or a zone without a preset slot cuts at once, because there is no move to
        // wait for.
        if (!canFollow || ptz is null)
        {
            RecallZone(camera, zone);      // a fixed camera or a preset-less zone
            S.CommandOverrideSourceId = camera;   // is simply already here
            S.Changed();
            return;
        }

        var zoneName = string.IsNullOrEmpty(zone.Name) ? "Zone" : zone.Name;
        var cameraName = CameraLabel(camera);
        // Armed before the recall, so the settle watch sees the whole move.
        var wait = ptz.Settle.WatchForSettleAsync(camera, requireMotionFirst: true);
        RecallZone(camera, zone);
        S.ShowTransientMessage(L10n.Get("%@ armed on %@ — cutting once it settles",
            zoneName, cameraName), 3);
        // The continuation runs on the default scheduler and posts back to the dispatcher before
        // touching studio state. Item2 of the result says whether the camera settled. A false
        // value shows a notice and skips the cut, while a canceled, faulted or null result ends
        // quietly.
        wait.ContinueWith(task => S.Dispatcher.Post(() =>
        {
            if (generation != _zoneArmGeneration || task.IsCanceled || task.IsFaulted
                || task.Result is not { } result) return;
            if (!result.Item2)
            {
                S.ShowTransientMessage(
                    L10n.Get("%@ never settled — cut canceled", zoneName), 4);
                return;
            }
            S.CommandOverrideSourceId = camera;
            S.Changed();
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Unlike ArmZoneShortcut there is no generation check, so overlapping calls each end in
    /// exactly one of the two callbacks. onGiveUp fires for an unknown zone or a failed or
    /// unsettled wait.
    /// </summary>
    public void FollowTalkerToZone(Guid camera, Guid zoneId, Action onReady, Action onGiveUp)
    {
        if (!StageZonesByCamera().TryGetValue(camera, out var zones)
            || zones.FirstOrDefault(z => z.Id == zoneId) is not { } zone)
        { onGiveUp(); return; }

        var ptz = S.Ptz;
        var canFollow = zone.PresetSlot.HasValue && (ptz?.IsPtzCapable(camera) ?? false);

        // Already on air, or nothing to wait for: recall and go now.
        if (S.OnAirSourceIds().Contains(camera) || !canFollow || ptz is null)
        {
            RecallZone(camera, zone);
            onReady();
            return;
        }

        var wait = ptz.Settle.WatchForSettleAsync(camera, requireMotionFirst: true);
        RecallZone(camera, zone);
        wait.ContinueWith(task => S.Dispatcher.Post(() =>
        {
            if (task.IsCanceled || task.IsFaulted
                || task.Result is not { Item2: true }) { onGiveUp(); return; }
            onReady();
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Unnamed zones read as "Zone", matching the armed notice.
    /// </summary>
    public IReadOnlyList<(Guid Id, string Name)> ZoneNames(Guid camera) =>
        StageZonesByCamera().TryGetValue(camera, out var zones)
            ? zones.Select(z => (z.Id, string.IsNullOrEmpty(z.Name) ? "Zone" : z.Name)).ToList()
            : [];

    public void RecallZoneById(Guid camera, Guid zoneId)
    {
        if (StageZonesByCamera().TryGetValue(camera, out var zones)
            && zones.FirstOrDefault(z => z.Id == zoneId) is { } zone)
            RecallZone(camera, zone);
    }

    /// <summary>
    /// Returns false when guests were never created or the slot has no bound guest, so a key
    /// reserved for an empty slot does nothing.
    /// </summary>
    private bool CutToGuestSlot(Guid slotId)
    {
        if (S.GuestsIfCreated is not { } guests) return false;
        if (guests.Slots.Slot(slotId)?.BoundGuestId is not { } guestId) return false;
        // Cutting the shot already on air steps back; a guest who isn't live yet
        // is promoted first, and a refusal is shown instead of the cut.
        if (S.CommandOverrideSourceId == slotId) { S.CommandOverrideSourceId = null; S.Changed(); return true; }
        // Promotion is attempted only for a guest found in the directory and not yet on air. A
        // non-null result is a refusal, which is shown for the preference's seconds (default 3)
        // and still counts as handled.
        if (guests.Directory.Guest(guestId) is { } guest && guest.Stage != GuestStage.OnAir
            && guests.Promote(guestId) is { } refusal)
        { S.ShowTransientMessage(refusal.Explanation, S.Preferences.GetDouble("guests.noticeSeconds", 3)); return true; }
        S.CommandOverrideSourceId = slotId;
        // A cut takes down a default screen the operator raised, as switch_camera does.
        S.Fallback.SetLive();
        S.Changed();
        return true;
    }

    /// <summary>
    /// Guest slots toggle host mute and cameras toggle source mute. Zone targets and unowned keys
    /// return false.
    /// </summary>
    public bool MuteShortcut(int ordinal)
    {
        if (UnifiedShortcuts.TargetFor(ShortcutKey.FromOrdinal(ordinal), ShortcutAssignments())
                is not { } target) return false;
        if (target.Type == ShortcutTargetType.GuestSlot)
        {
            if (S.GuestsIfCreated is not { } guests
                || guests.Slots.Slot(target.Id)?.BoundGuestId is not { } guestId) return false;
            // Mute is set to true only when the guest is found and not already host-muted, so a
            // guest missing from the directory is unmuted.
            guests.SetMuted(guestId, guests.Directory.Guest(guestId) is { IsMutedByHost: false });
            return true;
        }
        if (target.Type != ShortcutTargetType.Camera) return false;
        S.SetSourceMuted(target.Id, !S.IsSourceMuted(target.Id));
        return true;
    }

    // ---- Sports packs ------------------------------------

    private static ControlResult Locked(string pack) =>
        ControlResult.Fail("locked", $"{pack} is not unlocked.");
    private bool SportsLocked(string module) => !S.ModuleUnlocked(module);
    private static Task<ControlResult> Done(ControlResult r) => Task.FromResult(r);

    /// <summary>
    /// Case-insensitive aliases: first, home, left or 1 mean the first side, and second, away,
    /// right or 2 the second. Null or any other text gives null.
    /// </summary>
    private static ScoreSide? ParseSide(string? side) => side?.ToLowerInvariant() switch
    {
        "first" or "home" or "left" or "1" => ScoreSide.First,
        "right" or "away" or "second" or "2" => ScoreSide.Second,
        _ => null,
    };

    private static bool Is(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Seconds on the monotonic clock, so wall-clock changes don't shift sports timings.
    /// </summary>
    private double SportsNow => S.Clock.Monotonic.TotalSeconds;

    /// <summary>
    /// Every outcome is an already-completed task. Permission is checked first, then the sports.
    /// prefix, and only then is the action run.
    /// </summary>
    public Task<ControlResult> SportsPackAction(ControlCall call, string id)
    {
        if (!call.AllowsOnAir) return Done(ControlResult.Fail("not_permitted", NotOnAir));
        if (!id.StartsWith("sports.", StringComparison.Ordinal))
            return Done(BadParams("The id must start with sports."));
        string? failure = null;
        // The refusal callback takes precedence: a reported reason fails the call even if Run
        // returned true.
        var ran = S.PackActionKeys.Run(id, reason => failure = reason);
        if (failure is not null) return Done(ControlResult.Fail("refused", failure));
        return Done(ran
            ? ControlResult.Ok(("ran", id))
            : ControlResult.Fail("not_found", "No pack action has that id."));
    }
}
