/*
 * Finds or creates the project's shared Dynamic Media overlay and places it in scenes. Existing
 * considers only DynamicMedia overlays whose name differs from FlowBackgroundName, preferring one
 * named PersistentName. EnsurePersistentReady creates the overlay only when Existing finds none.
 * It then adds a hidden placement to the auto scene and the active scene wherever one is missing,
 * sizing it with FrameIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Overlays;

public static class DynamicMediaOverlays
{
    public const string PersistentName = "PelvaLia Dynamic Media";
    public const string FlowBackgroundName = "SnapPresenter Background";

    /// <summary>The project's persistent Dynamic Media overlay, excluding auto-managed Flow backgrounds.</summary>
    public static Overlay Existing(Studio studio)
    {
        var persistent = studio.Overlays
            .Where(o => o.Type == OverlayType.DynamicMedia && o.Name != FlowBackgroundName)
            .ToList();
        // Falls back to any other qualifying Dynamic Media overlay when none carries the
        // persistent name.
        return persistent.FirstOrDefault(o => o.Name == PersistentName) ?? persistent.FirstOrDefault();
    }

    /// <summary>Resolve the Dynamic Media overlay for project-level controls.
    /// Creates the persistent overlay only when none exists, and places it hidden in the
    /// auto scene and the active scene when they don't hold it yet.</summary>
    public static Overlay EnsurePersistentReady(Studio studio)
    {
        var overlay = Existing(studio);
        if (overlay is null)
        {
            overlay = OverlayFactory.DynamicMedia(PersistentName);
            overlay.Name = PersistentName;
            studio.AddOverlay(overlay);
        }

        // A set, so an active scene that is also the auto scene gets only one placement.
        var targets = new HashSet<Guid>();
        if (studio.Scenes.FirstOrDefault(s => s.IsAutoScene) is { } auto) targets.Add(auto.Id);
        if (studio.ActiveSceneId is { } active) targets.Add(active);
        foreach (var sceneId in targets)
        {
            // An active id with no matching scene is skipped.
            if (studio.SceneById(sceneId) is not { } scene) continue;
            if (scene.Overlays.Any(p => p.OverlayId == overlay.Id)) continue;
            // The placement is added hidden at ZIndex 200, and each new placement triggers its own
            // autosave.
            scene.Overlays.Add(new SceneOverlay { OverlayId = overlay.Id, Frame = FrameIn(overlay, scene), IsVisible = false, ZIndex = 200 });
            studio.TriggerAutosave();
        }
        return overlay;
    }

    public static RectD FrameIn(Overlay overlay, StudioScene scene)
    {
        var source = ProgrammeTargetInfo.CanvasSize(ProgrammeTarget.Landscape);
        var dest = ProgrammeTargetInfo.CanvasSize(scene.CanvasTarget);
        // The overlay's frame is taken as landscape-canvas coordinates and scaled per axis. For
        // example, a destination twice as tall gives y = 2, so Frame.Y 100 becomes 200.
        var x = dest.Width / source.Width;
        var y = dest.Height / source.Height;
        return new RectD(overlay.Frame.X * x, overlay.Frame.Y * y, overlay.Frame.Width * x, overlay.Frame.Height * y);
    }
}
