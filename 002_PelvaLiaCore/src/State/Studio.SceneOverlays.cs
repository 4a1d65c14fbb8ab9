using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Producers;
using PelvaLia.Core.Profiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelvaLia.Core.State;

/// <summary>
/// The app's view-model root: scene/overlay membership, Hide All / Show All, quick and
/// guest lower thirds, local video transport, the profile bridge and the on-air source
/// seams the hosts bind.
/// </summary>
public partial class Studio : ObservableObject, IDisposable
{
    // ---- Hide All / Show All (restores only Hide All's set) ----

    /// <summary>
    /// Hide every visible overlay placement on the ACTIVE scene AND every visible
    /// scene-wide overlay, collecting each name into the caller's flash. Hidden scene-wide
    /// ids are remembered so Show All restores exactly that set. Auto Switcher placements
    /// are not hidden directly: they are listed as skipped and handed to
    /// RequestAutoSwitcherHide together with the action that hides them.
    /// </summary>
    public HideAllResult HideAllOverlays()
    {
        List<string> flash = [];
        List<(SceneOverlay Placement, Overlay Overlay)> autoSwitchers = [];
        if (ActiveScene is { } scene)
        {
            foreach (SceneOverlay placement in scene.Overlays.Where(p => p.IsVisible).ToList())
            {
                // A placement whose overlay no longer exists is left as it is and is not flashed.
                if (OverlayById(placement.OverlayId) is not { } hot || IsSceneWideOverlay(hot))
                    continue; // scene-wide restores via the registry pass
                if (hot.Type == OverlayType.AutoSwitcher)
                {
                    // Not hidden here and not flashed; the request below decides.
                    autoSwitchers.Add((placement, hot));
                    continue;
                }
                SetPlacementVisible(placement, hot, false);
                flash.Add(hot.Name);
            }
        }
        // Each Hide All replaces the remembered set rather than adding to it, so only the latest
        // call's scene-wide overlays are restored by Show All.
        _hiddenByHideAll.Clear();
        foreach (Overlay hot in Overlays.Where(o => IsSceneWideOverlay(o) && o.IsVisible).ToList())
        {
            hot.IsVisible = false;
            _hiddenByHideAll.Add(hot.Id);
            flash.Add(hot.Name);
        }
        // Skipped Auto Switchers, each listed once.
        List<string> skipped = autoSwitchers
            .Select(a => a.Overlay.Name).Distinct().ToList();
        if (autoSwitchers.Count > 0)
        {
            // One overlay can have several placements, so the request lists each overlay once. The
            // action still hides every captured placement, even when it runs later.
            RequestAutoSwitcherHide(autoSwitchers.Select(a => a.Overlay).Distinct().ToList(),
                () =>
            {
                foreach ((SceneOverlay placement, Overlay overlay) in autoSwitchers)
                    SetPlacementVisible(placement, overlay, false);
            });
        }
        TriggerAutosave();
        return new HideAllResult(flash, skipped);
    }

    /// <summary>Restore what Hide All hid — the active scene's hidden placements first,
    /// then the remembered registry overlays — and return the restored count.</summary>
    public int ShowAllOverlays()
    {
        int count = 0;
        if (ActiveScene is { } scene)
        {
            // Placements keep no record of Hide All. Every hidden placement on the active scene
            // whose overlay is not scene-wide is shown here, Auto Switcher placements included.
            foreach (SceneOverlay placement in scene.Overlays.Where(p => !p.IsVisible).ToList())
            {
                // A placement whose overlay no longer exists, or a scene-wide one, is skipped.
                if (OverlayById(placement.OverlayId) is not { } hot || IsSceneWideOverlay(hot))
                    continue;
                SetPlacementVisible(placement, hot, true);
                count++;
            }
        }
        // Remembered ids whose overlays were removed in the meantime match nothing here and are
        // dropped by the Clear below.
        foreach (Overlay hot in Overlays.Where(o => _hiddenByHideAll.Contains(o.Id)).ToList())
        {
            hot.IsVisible = true;
            count++;
        }
        _hiddenByHideAll.Clear();
        TriggerAutosave();
        return count;
    }

    // ---- Toggle-lower-third live toggle / ordering / off-scene list / duplicate ----

    /// <summary>
    /// Show the last lower third of the active scene when NONE is visible, else hide them
    /// all. Returns whether any lower third exists to act on.
    /// </summary>
    public bool ToggleLowerThirdVisibility()
    {
        if (ActiveScene is not { } scene)
            return false;
        // A placement whose overlay is missing has a null Type, so it is never counted as a lower
        // third.
        List<SceneOverlay> lowerThirds = scene.Overlays.Where(
            p => OverlayById(p.OverlayId)?.Type == OverlayType.LowerThird).ToList();
        if (lowerThirds.Count == 0)
            return false;
        if (lowerThirds.Any(p => p.IsVisible))
            foreach (SceneOverlay p in lowerThirds)
                p.IsVisible = false;
        else
            lowerThirds[^1].IsVisible = true;
        TriggerAutosave();
        return true;
    }

    /// <summary>
    /// The overlays on screen, in output stacking order (highest ZIndex first) — visible
    /// scene-wide overlays a fixed ordinal above every placement. Read-only.
    /// </summary>
    public IReadOnlyList<OnSceneOverlayItem> OverlaysOnScene()
    {
        List<OnSceneOverlayItem> items = [];
        foreach (Overlay hot in Overlays.Where(o => IsSceneWideOverlay(o) && o.IsVisible))
            items.Add(new OnSceneOverlayItem(null, hot, true, int.MaxValue));
        if (ActiveScene is { } scene)
            foreach (SceneOverlay placement in scene.Overlays.Where(p => p.IsVisible).OrderByDescending(p => p.ZIndex))
                if (OverlayById(placement.OverlayId) is { } hot && !IsSceneWideOverlay(hot))
                    items.Add(new OnSceneOverlayItem(placement.Id, hot, false, placement.ZIndex));
        return items;
    }

    /// <summary>A copy named "&lt;name&gt; Copy" inserted directly after the original,
    /// hidden, with no shortcut and without the quick lower third and Default Auto Switcher
    /// flags. Null when the id is unknown.</summary>
    public Overlay? DuplicateOverlay(Guid id)
    {
        if (OverlayById(id) is not { } original)
            return null;
        Overlay copy = original.Clone(newId: true);
        copy.Name = original.Name + " Copy";
        copy.IsVisible = false;
        copy.KeyboardShortcut = null;
        copy.IsQuickLowerThird = false;
        copy.IsDefaultAutoSwitcher = false;
        // The copy goes directly after the original, so a copy of the last overlay is appended at
        // the end.
        Overlays.Insert(Overlays.IndexOf(original) + 1, copy);
        TriggerAutosave();
        return copy;
    }

    /// <summary>
    /// Keep the registry order fixed at the front: the first Scripture overlay, then the
    /// quick lower third, then the first AutoSwitcher, followed by the rest in their
    /// current order. Nothing moves when the order already matches.
    /// </summary>
    public void EnforceOverlayPriorityOrder()
    {
        List<Overlay> before = [.. Overlays];
        List<Overlay> priority = [];
        if (before.FirstOrDefault(o => o.Type == OverlayType.Scripture) is { } scripture)
            priority.Add(scripture);
        // The Contains checks keep one overlay from taking two priority slots, for example a
        // Scripture overlay that is also the quick lower third.
        if (before.FirstOrDefault(o => o.IsQuickLowerThird) is { } quickLowerThird
            && !priority.Contains(quickLowerThird))
            priority.Add(quickLowerThird);
        // This takes the first AutoSwitcher by position, whatever its IsDefaultAutoSwitcher flag
        // says.
        if (before.FirstOrDefault(
                o => o.Type == OverlayType.AutoSwitcher) is { } defaultAutoSwitcher
            && !priority.Contains(defaultAutoSwitcher))
            priority.Add(defaultAutoSwitcher);
        List<Overlay> target = [.. priority, .. before.Where(o => !priority.Contains(o))];
        // Returning early raises no Move notifications when the order already matches.
        if (target.SequenceEqual(before))
            return;
        // Placing target items one at a time keeps every earlier index settled. For example,
        // [A,S,B,Q] with S the Scripture overlay and Q the quick lower third targets [S,Q,A,B].
        // Moving 1→0 gives [S,A,B,Q], then moving 3→1 gives [S,Q,A,B], and the last two need no
        // move.
        for (int i = 0; i < target.Count; i++)
        {
            int from = Overlays.IndexOf(target[i]);
            if (from != i)
                Overlays.Move(from, i);
        }
    }

    // ---- Scene/overlay membership (never scene switches) ----

    /// <summary>The overlay appended to a scene at the NEXT ZIndex (100 + count), framed
    /// at the overlay's last-used frame when it has one, else its own frame, with the
    /// given visibility. The ZIndex is 100 + count so a fresh scene's overlays stack in
    /// creation order.</summary>
    public SceneOverlay AddOverlayToScene(StudioScene scene, Overlay overlay, bool visible = true)
    {
        SceneOverlay placement = new()
        {
            OverlayId = overlay.Id,
            Frame = overlay.LastUsedFrame ?? overlay.Frame,
            IsVisible = visible,
            ZIndex = 100 + scene.Overlays.Count,
        };
        scene.Overlays.Add(placement);
        TriggerAutosave();
        return placement;
    }

    // ---- Quick lower third ----

    /// <summary>
    /// A caption lower third with the typed text, a fresh id each time — the previous
    /// quick lower third is removed first, any other "L" shortcut holder is cleared
    /// (overlays and scenes), then the new one registers (IsQuickLowerThird) and lands
    /// visible on the target scene. A transition begins here only when that scene is
    /// already active; otherwise the scene is activated.
    /// </summary>
    public Overlay ShowQuickLowerThird(string primary, string? secondary, LowerThirdStyle style,
        OverlayTransitionKind transition, StudioScene? target = null)
    {
        // ToList is needed because RemoveOverlay changes Overlays while this loop runs.
        foreach (Overlay old in Overlays.Where(o => o.IsQuickLowerThird).ToList())
            RemoveOverlay(old.Id);
        // The trimmed primary text is both the name and the caption. A blank secondary goes to the
        // factory as "" and is then stored as null.
        Overlay overlay = OverlayFactory.LowerThird(primary.Trim(),
            primary.Trim(), string.IsNullOrWhiteSpace(secondary) ? "" : secondary.Trim(), style);
        if (string.IsNullOrWhiteSpace(secondary))
            overlay.SecondaryText = null;
        overlay.Transition = transition;
        overlay.IsVisible = true;
        overlay.IsQuickLowerThird = true;
        // SHORTCUT EXCLUSIVITY: "L" is a one-holder shortcut — the quick lower third takes it.
        foreach (Overlay other in Overlays.Where(o =>
                     OverlayShortcuts.Normalize(o.KeyboardShortcut) is "L"))
            other.KeyboardShortcut = null;
        foreach (StudioScene s in Scenes.Where(s =>
                     OverlayShortcuts.Normalize(s.KeyboardShortcut) is "L"))
            s.KeyboardShortcut = null;
        overlay.KeyboardShortcut = "L";
        Overlays.Add(overlay);
        // Reordering runs after Add so the new quick lower third moves to the front, behind only a
        // Scripture overlay.
        EnforceOverlayPriorityOrder();
        StudioScene? scene = target ?? ActiveScene;
        if (scene is not null)
        {
            // The placement is visible by default. Only when the target scene is already active is
            // the transition begun explicitly here.
            SceneOverlay placement = AddOverlayToScene(scene, overlay);
            // Another scene is activated; the already-active scene begins the transition here.
            if (scene.Id != ActiveSceneId)
                ActivateScene(scene.Id);
            else
                OverlayEngine.Transitions.Begin(placement.Id, overlay.Transition, overlay.EffectiveTransitionDuration,
                    true, OverlayEnv.Now());
        }
        TriggerAutosave();
        return overlay;
    }

    // ---- Guest lower thirds ----

    /// <summary>
    /// Ensure the registry has the guest slot's lower third, refresh its text, logo and
    /// social line, add it (hidden) to the active scene when missing, start the slot's
    /// schedule runner, show it, and return it.
    /// </summary>
    public Overlay ShowGuestLowerThird(int displayNumber, string name, string? subtitle,
        string? logoFileName, string? social, GuestLowerThird.Schedule schedule)
    {
        string overlayName = GuestLowerThird.NameFor(displayNumber);
        // Slots are found by type and name, so a slot overlay that was renamed is not found and a
        // fresh one is created.
        Overlay? overlay = Overlays.FirstOrDefault(
            o => o.Type == OverlayType.LowerThird && o.Name == overlayName);
        if (overlay is null)
        {
            overlay = OverlayFactory.LowerThird(overlayName,
                name, subtitle ?? "", LowerThirdStyle.Classic);
            overlay.LowerThirdStyle = GuestLowerThird.SuggestedStyle(
                !string.IsNullOrEmpty(logoFileName), !string.IsNullOrWhiteSpace(subtitle),
                !string.IsNullOrWhiteSpace(social));
            Overlays.Add(overlay);
        }
        overlay.PrimaryText = name;
        overlay.SecondaryText = string.IsNullOrWhiteSpace(subtitle) ? null : subtitle;
        overlay.LowerThirdLogoFileName = logoFileName;
        overlay.LowerThirdSocialText = social;
        // A slot occupies ONE placement row of the active scene.
        if (ActiveScene is { } scene
            && !scene.Overlays.Any(p => p.OverlayId == overlay.Id))
            AddOverlayToScene(scene, overlay, false);
        // Timed showing runs through a per-slot schedule runner.
        if (!_guestRunners.TryGetValue(overlay.Id, out GuestScheduleRunner? runner))
            _guestRunners[overlay.Id] = runner = new GuestScheduleRunner();
        runner.Show(OverlayEnv.Now(), schedule, GuestTimings);
        SetOverlayVisible(overlay, true);
        TriggerAutosave();
        return overlay;
    }

    /// <summary>Cancel the slot's runner and turn its lower third off; a no-op when the
    /// slot doesn't exist.</summary>
    public void HideGuestLowerThird(int displayNumber)
    {
        string overlayName = GuestLowerThird.NameFor(displayNumber);
        Overlay? overlay = Overlays.FirstOrDefault(
            o => o.Type == OverlayType.LowerThird && o.Name == overlayName);
        if (overlay is null)
            return;
        if (_guestRunners.TryGetValue(overlay.Id, out GuestScheduleRunner? runner))
            runner.Cancel(false);
        SetOverlayVisible(overlay, false);
    }

    /// <summary>Tick every guest schedule runner and apply any visibility change it
    /// reports to its overlay.</summary>
    public void TickGuestLowerThirds()
    {
        double now = OverlayEnv.Now();
        // The loop ticks a snapshot of the runners. Runners whose overlay no longer exists still
        // tick, but their result is not applied.
        foreach ((Guid id, GuestScheduleRunner runner) in _guestRunners.ToArray())
        {
            if (runner.Tick(now) is { } visible && OverlayById(id) is { } overlay)
                SetOverlayVisible(overlay, visible);
        }
    }

    // ---- Local transport control for single-video scenes ----

    /// <summary>
    /// True when the active scene is effectively a single-video scene — no visible scene
    /// source and exactly one visible overlay, which is a Video overlay.
    /// </summary>
    public bool IsVideoOnlyScene()
    {
        if (ActiveScene is not { } scene) return false;
        // OfType drops visible placements whose overlay is missing, so they do not count toward
        // the single-video rule. A scene with no sources passes the source check.
        List<Overlay> visibleOverlays = scene.Overlays.Where(p => p.IsVisible)
            .Select(p => OverlayById(p.OverlayId)).OfType<Overlay>().ToList();
        return scene.Sources.All(s => !s.IsVisible)
            && visibleOverlays.Count == 1 && visibleOverlays[0].Type == OverlayType.Video;
    }

    /// <summary>
    /// Apply local transport to the scene's single video when the active scene
    /// <see cref="IsVideoOnlyScene"/>: seek to the absolute media position when
    /// <paramref name="seekSeconds"/> is set, else toggle pause. Returns false when the
    /// scene shape doesn't qualify.
    /// </summary>
    public bool VideoSceneTransport(double? seekSeconds = null)
    {
        if (ActiveScene is not { } scene) return false;
        List<Overlay> visibleOverlays = scene.Overlays.Where(p => p.IsVisible)
            .Select(p => OverlayById(p.OverlayId)).OfType<Overlay>().ToList();
        // This is the same rule as IsVideoOnlyScene, evaluated again so the overlay found here is
        // the one that gets driven.
        if (scene.Sources.Any(s => s.IsVisible) || visibleOverlays.Count != 1
            || visibleOverlays[0].Type != OverlayType.Video)
            return false;
        // A seek of 0 still counts as a seek; only null toggles pause.
        if (seekSeconds is { } seconds)
            VideoOverlays.Seek(visibleOverlays[0].Id, seconds);
        else
            VideoOverlays.TogglePause(visibleOverlays[0].Id);
        return true;
    }

    /// <summary>The producer transport seam: creates a producer room, or null when the
    /// transport is unavailable.</summary>
    public Func<IProducerRoom>? ProducerRoomFactory { get; set; }

    /// <summary>The host's JPEG encoder for a producer frame (frame, int, double).</summary>
    public Func<BgraFrame, int, double, Task<byte[]>>? ProducerJpeg { get; set; }

    /// <summary>A new producer room from <see cref="ProducerRoomFactory"/>; throws when the
    /// transport is unavailable.</summary>
    internal IProducerRoom NewProducerRoom()
        => ProducerRoomFactory?.Invoke()
            ?? throw new InvalidOperationException("The producer transport is not available on this machine.");

    // ---- Named-profile domain bridge ----

    /// <summary>
    /// Switch to the profile with the given id. False when the id is unknown or that
    /// profile is already active and loaded; pending unsaved changes are saved first.
    /// </summary>
    public bool SwitchToProfile(Guid id)
    {
        if (Profiles.Profiles.FirstOrDefault(p => p.Id == id) is not { } target)
            return false;
        // A profile that is active but not loaded is loaded again rather than skipped.
        if (ActiveProfile?.Id == id && Profiles.LoadedProfileId == id)
            return false;
        // Pending unsaved changes persist before leaving.
        if (Profiles.AutosavePending)
            SaveProfile();
        LoadProfile(target, false);
        return true;
    }

    /// <summary>Create & switch to a blank profile.</summary>
    public Profile CreateBlankProfile(string name = "Untitled Profile")
    {
        if (Profiles.AutosavePending)
            SaveProfile();
        Profile created = Profiles.CreateEmptyProfile(name);
        LoadProfile(created, false);
        return created;
    }

    /// <summary>
    /// Save into the profile <paramref name="id"/> by making it the current profile;
    /// null when no profile has that id.
    /// </summary>
    public Profile? SaveToProfile(Guid id)
    {
        if (Profiles.Profiles.All(p => p.Id != id)) return null;
        // The current profile changes before the save, so SaveProfile writes into the target
        // profile.
        Profiles.CurrentProfileId = id;
        return SaveProfile();
    }

    /// <summary>Import the named profile file into the profile set and open it as the
    /// active profile — pending changes are saved after the import and before the
    /// load.</summary>
    public Profile OpenProfileFile(string path)
    {
        // Import runs first, so if it throws, nothing is saved or loaded.
        Profile imported = Profiles.Import(path);
        if (Profiles.AutosavePending)
            SaveProfile();
        LoadProfile(imported, false);
        return imported;
    }

    /// <summary>The host's view of the program sources and their cached frames.</summary>
    public IProgramSourceView? ProgramSources { get; set; }

    /// <summary>Program sampling adjust by source id: an optional rect and a double.
    /// Host capture loop provides.</summary>
    public Func<Guid, (RectD?, double)>? ProgramSourceAdjust { get; set; }

    /// <summary>
    /// Program privacy rects for a source; empty = clean. Host capture loop provides.
    /// </summary>
    public Func<Guid, IReadOnlyList<RectD>>? ProgramPrivacyRects { get; set; }

    /// <summary>The default screen layers for a programme target. Host provides.</summary>
    public Func<ProgrammeTarget, IReadOnlyList<RenderLayer>>? DefaultScreenLayers { get; set; }

    /// <summary>The content key of the replay source. Host provides.</summary>
    public Func<string>? ReplayContentKey { get; set; }

    public Compositing.FallbackStateMachine Fallback => _fallback;

    /// <summary>
    /// Whether any real producer frame has arrived this session.
    /// </summary>
    public bool HasProducedFrame => _hasLastGoodFrame;

    // ---- Content keys ----

    public static string ContentKey(Guid sourceId) => sourceId.ToString("D").ToUpperInvariant();

    /// <summary>
    /// The id a source binding resolves to: by NAME when the binding names a camera and a
    /// camera with that display name exists, else the persisted id as-is.
    /// </summary>
    public System.Guid ResolveSourceId(SceneSource source)
    {
        if (!string.IsNullOrEmpty(source.CameraName))
        {
            // The first camera whose display name matches exactly (case-sensitive) wins. An empty
            // CameraName always falls back to the persisted id.
            foreach (var camera in Cameras)
            {
                if (camera.DisplayName == source.CameraName)
                    return camera.Id;
            }
        }
        return source.SourceId;
    }

    /// <summary>The EFFECTIVE on-air source — the command override wins, then the still
    /// override, then the program auto-switcher's pick, then the manual pick; null when
    /// nothing qualifies.</summary>
    public Guid? AutoSceneSourceId()
        => CommandOverrideSourceId ?? StillOverrideSourceId
            ?? ProgramAutoSwitcher?.CurrentSourceId
            ?? ManualAutoSceneSourceId;

    /// <summary>The manually picked on-air source, used when no override or automatic
    /// pick applies.</summary>
    public Guid? ManualAutoSceneSourceId { get; set; }

    /// <summary>
    /// This is false when no program source view is attached.
    /// </summary>
    private bool HasFrame(Guid id) =>
        ProgramSources?.TryGetFrameSize(id, out _, out _) == true;
}
