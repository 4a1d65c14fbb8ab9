using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// What the Program monitor shows for a scene: the camera-name badge, the Auto Switcher
/// countdown, the next camera and the live zone outlines.
/// </summary>
public sealed record ProgramMonitorStatus
{
    // The programme monitor's per-zone badge for a source.
    public delegate ZoneOverlayStatus ZoneStatusLookup(Guid sourceId);

    public IReadOnlyList<string> SourceNames { get; init; } = Array.Empty<string>();
    public string? OverrideLayerName { get; init; }
    public bool ShowsCameraNames { get; init; }
    public bool HasAutoSwitcher { get; init; }
    public bool AutoSwitcherPaused { get; init; }
    public int Countdown { get; init; }

    /// <summary>
    /// Shown with the countdown while the Auto Switcher holds over a speech gap (§4.2.5).
    /// </summary>
    public string? SpeechPauseSuffix { get; init; }
    public string? NextName { get; init; }
    public FallbackBadge Fallback { get; init; } = FallbackBadge.None;
    public IReadOnlyList<ProgramZoneOverlay> Zones { get; init; } = Array.Empty<ProgramZoneOverlay>();
    public string? AudioWarning { get; init; }

    /// <summary>
    /// Null, not an empty string, when no source is named.
    /// </summary>
    public string? NameLine => SourceNames.Count == 0 ? null : string.Join(" + ", SourceNames);
    public string CountdownText => $"{Countdown}s";
    public string NextText => L10n.Get("Next: %@", NextName ?? "—");

    public static ProgramMonitorStatus Build(State.Studio studio, Settings.ControlLevel level,
        ZoneStatusLookup? zoneStatus = null)
    {
        var scene = studio.ActiveScene;
        // With no active scene only the audio warning is carried and every other field keeps its
        // default.
        if (scene == null)
            return new ProgramMonitorStatus { AudioWarning = studio.AudioHealthWarning };

        var names = new List<string>();
        string Name(Guid id) => studio.Settings.CameraDisplayName(id);
        void AddSource(Guid? id)
        {
            if (id is not { } value) return;
            names.Add(Name(value));
        }

        var commandOverride = studio.CommandOverrideSourceId;
        // A command override also takes its name from the programme camera, even in a manual
        // scene.
        if (scene.IsAutoScene || commandOverride != null)
        {
            // An auto scene's name comes from the camera it's on right now.
            AddSource(studio.ProgramSourceId);
        }
        else
        {
            // Only visible non-override layers are named, bottom layer first, so the badge reads
            // in stacking order.
            var sceneSources = scene.Sources.Where(s => s.IsVisible && !s.IsOverride).OrderBy(s => s.ZIndex);
            foreach (var source in sceneSources)
            {
                var name = Name(studio.ResolveSourceId(source));
                // Blank names are dropped and a camera that fills several layers is named once.
                if (name.Length > 0 && !names.Contains(name)) names.Add(name);
            }
            // If no layer yields a name, the badge falls back to the camera on programme.
            if (names.Count == 0) AddSource(studio.ProgramSourceId);
        }

        var overrideSource = scene.Sources.FirstOrDefault(s => s.IsOverride);
        var engine = studio.ProgramAutoSwitcher;
        var instances = studio.AutoSwitcher.Instances.Values
            .Select(e => (e.FallbackTriggered, e.GraceCountdownSeconds, e.SecondsSinceFallbackResume));
        // False when ProgramSources is null or no on-air source reports a frame size.
        bool bleedingInstance = studio.OnAirSourceIds().Any(id =>
            studio.ProgramSources?.TryGetFrameSize(id, out _, out _) == true);
        return new ProgramMonitorStatus
        {
            SourceNames = names,
            OverrideLayerName = overrideSource == null ? null : "Override-" + Name(studio.ResolveSourceId(overrideSource)),
            ShowsCameraNames = level >= Settings.ControlLevel.More,
            HasAutoSwitcher = engine != null,
            AutoSwitcherPaused = engine?.IsPaused ?? false,
            Countdown = engine is { HoldingForSpeechGap: false } ? engine.CountdownSeconds : 0,
            SpeechPauseSuffix = engine?.CountdownSpeechPauseSuffix,
            NextName = engine?.NextSourceId is { } nextId ? Name(nextId) : null,
            Fallback = FallbackBadge.Evaluate(instances, bleedingInstance,
                studio.Settings.FallbackResumedBadgeSeconds),
            Zones = studio.Settings.ShowStageZoneOverlay
                ? ZonesFor(studio, scene, zoneStatus)
                : Array.Empty<ProgramZoneOverlay>(),
            AudioWarning = studio.AudioHealthWarning
        };
    }

    /// <summary>
    /// The named zones live on cameras the current scene actually shows, placed where
    /// they'd project in the programme — normalised onto the scene's layer rectangles
    /// → one outline/badge overlay per zone (§4.2.3).
    /// </summary>
    public static IReadOnlyList<ProgramZoneOverlay> ZonesFor(State.Studio studio, Models.StudioScene scene,
        ZoneStatusLookup? zoneStatus = null)
    {
        var editor = new ViewModels.AutoSwitcher.StageZoneEditor(studio);
        // Zone coordinates are in programme-canvas pixels (§4.2.3); the monitor shows
        // only the landscape programme, whose canvas never changes.
        var canvasSize = Models.ProgrammeTargetInfo.CanvasSize(Models.ProgrammeTarget.Landscape);
        var result = new List<ProgramZoneOverlay>();
        // Distinct keeps a camera placed in several layers to one overlay.
        foreach (var sourceId in studio.OnAirSourceIds().Distinct())
        {
            var zones = editor.Zones(sourceId);
            if (zones.Count == 0) continue;
            // A source with no entry is passed to Resolve as null rather than as an id.
            studio.Settings.ActiveStageZoneIdsBySource.TryGetValue(sourceId, out var activeZoneId);
            bool isPtz = studio.Ptz?.IsPtzCapable(sourceId) == true;
            var resolved = PelvaLia.Core.AutoSwitcher.StageZoneResolution.Resolve(zones, isPtz, true,
                activeZoneId == Guid.Empty ? null : activeZoneId, lenientFallback: false);
            // A camera whose zones resolve to nothing valid gets no outline.
            if (resolved == null || !resolved.IsValid) continue;
            // The id and name come from the entry wrapping the resolved zone, or from the first
            // entry if none wraps it.
            var positioned = zones.FirstOrDefault(z => ReferenceEquals(z.Zone, resolved)) ?? zones[0];
            var layer = LayerFor(scene, sourceId, canvasSize.Width, canvasSize.Height);
            var (rect, reveal, popCrop) = layer;
            // Zone points are fractions of the layer, so they are scaled into its rectangle on the
            // canvas. With rect X 0.5, width 0.5 and p.X 0.2, the point lands at 0.6.
            var points = resolved.MappedIntoLayer(reveal, popCrop).Points
                .Select(p => new Compositing.PointD(rect.X + p.X * rect.Width, rect.Y + p.Y * rect.Height))
                .ToList();
            result.Add(new ProgramZoneOverlay(sourceId, positioned.Id, positioned.Name, points, rect,
                zoneStatus?.Invoke(sourceId) ?? ZoneOverlayStatus.Empty));
        }
        return result;
    }

    /// <summary>
    /// Where a camera currently sits in the programme, normalised to the canvas: its
    /// visible, non-anchor scene layer's rectangle on the canvas, its zoom reveal, and
    /// the layer's crop. An auto scene has no static layout, so the camera fills the canvas.
    /// </summary>
    public static (Compositing.RectD Layer, double Reveal, Compositing.RectD? Pop) LayerFor(Models.StudioScene scene,
        Guid sourceId, double canvasWidth, double canvasHeight)
    {
        var full = (new Compositing.RectD(0, 0, 1, 1), 1.0, (Compositing.RectD?)null);
        // A zero or negative canvas would divide by zero below, so the whole-canvas placement is
        // used instead.
        if (scene.IsAutoScene || canvasWidth <= 0 || canvasHeight <= 0) return full;
        var layer = scene.Sources
            .Where(s => s.SourceId == sourceId && s.IsVisible && !s.IsAnchor)
            .OrderByDescending(s => s.ZIndex)
            .FirstOrDefault();
        if (layer == null) return full;
        var f = layer.Frame;
        // Frame pixels become canvas fractions. X 960 on a 1920-wide canvas gives 0.5.
        return (new Compositing.RectD(f.X / canvasWidth, f.Y / canvasHeight,
            f.Width / canvasWidth, f.Height / canvasHeight), layer.ZoomLevel, layer.CropRect);
    }

    // MARK: - Ext. — every place an extra monitor can go, in one place.

    /// <summary>
    /// The Ext. button's menu: "Open in Window" (floating window, Full only), then, once a
    /// screen is connected, either the bare "Stop All External" or a submenu with one toggle
    /// per connected screen — its name plus what it shows, marked when it carries the
    /// programme — a multiview item per screen, and "Stop All External".
    /// </summary>
    public static IReadOnlyList<DynamicMenuItem> ContextMenu(ViewModels.Streaming.ExternalOutputs outputs,
        Settings.ControlLevel level)
    {
        var items = new List<DynamicMenuItem>();
        // A null outputs yields an empty menu.
        if (outputs == null) return items;
        var screens = outputs.Screens();
        // "Full" here means More or higher.
        bool full = level >= Settings.ControlLevel.More;
        if (full)
            items.Add(new DynamicMenuItem(ViewModels.Streaming.OutputsViewModel.OpenInWindow,
                outputs.OpenFloating));
        if (screens.Count == 0)
            return items;
        // Below More, a connected screen only adds Stop All External, with no per-screen
        // entries.
        if (!full)
        {
            items.Add(new DynamicMenuItem(ViewModels.Streaming.OutputsViewModel.StopAllExternal,
                outputs.StopAll));
            return items;
        }

        var options = new List<DynamicMenuItem>();
        foreach (var screen in screens)
        {
            var content = outputs.ContentOn(screen.Id);
            var isProgram = content?.Kind == ViewModels.Streaming.OutputContentKind.Program;
            // A screen showing the programme keeps its bare name and is marked instead. Any other
            // content is shown as a suffix.
            var title = content != null && !isProgram
                ? screen.Name + " " + content.Suffix
                : screen.Name;
            // Picking a screen that shows the programme stops it, and picking any other screen
            // sends the programme there.
            options.Add(new DynamicMenuItem(title,
                isProgram
                    ? () => outputs.StopScreen(screen.Id)
                    : () => outputs.SendToScreen(screen.Id, ViewModels.Streaming.OutputContent.Program),
                isProgram));
        }
        options.Add(DynamicMenuItem.Separator);
        foreach (var screen in screens)
            options.Add(new DynamicMenuItem(L10n.Get("All Cameras to %@", screen.Name),
                () => outputs.SendToScreen(screen.Id, ViewModels.Streaming.OutputContent.Multiview)));
        options.Add(DynamicMenuItem.Separator);
        options.Add(new DynamicMenuItem(ViewModels.Streaming.OutputsViewModel.StopAllExternal,
            outputs.StopAll));
        // Every per-screen item sits in one submenu under the Ext. title.
        items.Add(new DynamicMenuItem(ViewModels.Streaming.OutputsViewModel.ExternalTitle, null, null, true, options));
        return items;
    }
}
