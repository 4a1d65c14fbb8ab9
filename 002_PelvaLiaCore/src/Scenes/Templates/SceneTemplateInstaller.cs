using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cameras;

namespace PelvaLia.Core.Scenes.Templates;

/// <summary>
/// Turns a template into one scene. It wires a background overlay behind everything, a frame
/// overlay above the camera layers, and one camera layer per slot.
/// </summary>
public sealed class SceneTemplateInstaller
{
    /// <summary>Where the background picture sits. Negative, so it is always behind.</summary>
    public const int BackgroundZ = -100;

    /// <summary>Where the frame picture sits, above every slot layer.</summary>
    public const int FrameZ = 50;

    private readonly Studio _studio;
    private readonly ITemplatePictureRenderer _renderer;
    private readonly ICameraLiveState _live;

    /// <summary>
    /// Redraw counter per scene. A redraw that finishes after a newer one has started drops its
    /// pictures, so the file never holds an older state than the one on screen.
    /// </summary>
    private readonly Dictionary<Guid, int> _generation = new();

    public SceneTemplateInstaller(Studio studio, ITemplatePictureRenderer renderer, ICameraLiveState live)
    {
        _studio = studio;
        _renderer = renderer;
        _live = live;
    }

    /// <summary>Where rendered pictures go.</summary>
    private string TemplateDirectory => Path.Combine(_studio.Paths.OverlaysDirectory, "Templates");

    private string NewFile()
    {
        Directory.CreateDirectory(TemplateDirectory);
        // Every picture gets a new file name, so a redraw never overwrites a file that an overlay
        // still shows.
        return Path.Combine(TemplateDirectory, Guid.NewGuid().ToString("N") + ".png");
    }

    /// <summary>
    /// The preview sources in the same order as the live preview uses — what slot one means on
    /// screen. Guests and graphic content never get a slot.
    /// </summary>
    private IReadOnlyList<Guid> OrderedCameras()
    {
        AppSettings settings = _studio.Settings;
        // A camera with no stored number gets 0.
        List<CameraOrdering.Candidate> candidates = _live.Sources
            .Where(c => c.IsGraphicContent == false && c.Type != Cameras.CameraSourceType.GuestSlot)
            .Select(c => new CameraOrdering.Candidate(
                c.SourceName, c.Type, c.Id,
                settings.SourceCameraNumbers.GetValueOrDefault(c.Id),
                settings.GroupFor(c.Id).Raw(), c.IsGraphicContent))
            .ToList();

        // Distinct keeps one camera from filling two slots.
        return CameraOrdering
            .Order(candidates, settings.AutoSortCamerasByGroup, settings.CameraPreviewOrder)
            .Select(o => o.Id)
            .Distinct()
            .ToList();
    }

    /// <summary>The audience the template's group is made for.</summary>
    private static SceneTemplateAudience? AudienceOf(SceneTemplate t) => t.Group.Audience;

    private async Task<string?> WriteAsync(
        SceneTemplate t, string title, string subtitle, string panel,
        IReadOnlyList<CameraShape> shapes, TemplateLayer layer)
    {
        TemplateComposer.Picture picture = TemplateComposer.Compose(t, title, subtitle, panel, shapes, layer, AudienceOf(t));
        // Scale 1 is full size. A null result means nothing is written.
        byte[]? png = await _renderer.RenderPngAsync(picture, 1, default).ConfigureAwait(false);
        if (png is null) { return null; }

        string path = NewFile();
        await File.WriteAllBytesAsync(path, png).ConfigureAwait(false);
        return path;
    }

    private Overlay ImageOverlay(string name, string path) => new()
    {
        Name = name,
        Type = OverlayType.Image,
        ImagePath = path,
        Frame = new RectD(0, 0, 1920, 1080),
        IsVisible = true,
    };

    /// <summary>
    /// Adds a scene from a template and returns it — null when base pictures could not be drawn
    /// (nothing is created then). The look, when given, only restyles the base template.
    /// </summary>
    public async Task<StudioScene?> AddSceneAsync(SceneTemplate baseTemplate, SceneTemplate? look = null)
    {
        // A look with the base's own id counts as no look. The scene name below uses the same
        // test.
        SceneTemplate effective = look is not null && look.Id != baseTemplate.Id
            ? baseTemplate.Styled(look) : baseTemplate;

        IReadOnlyList<CameraShape> shapes = effective.ResolvedShapes();
        string title = effective.Title ?? "";
        string subtitle = effective.Subtitle ?? "";
        string panelTitle = effective.PanelTitle ?? "";

        // Full-size background and frame for output, then a quarter-size preview for the list.
        string? bgPath = await WriteAsync(effective, title, subtitle, panelTitle, shapes, TemplateLayer.Background).ConfigureAwait(false);
        // The frame is drawn only when the background worked. On either failure, the return below
        // happens before any overlay or scene is added.
        string? framePath = bgPath is null ? null : await WriteAsync(effective, title, subtitle, panelTitle, shapes, TemplateLayer.Frame).ConfigureAwait(false);
        if (bgPath is null || framePath is null) { return null; }

        // A null preview still lets the scene be created.
        byte[]? preview = await _renderer.RenderPngAsync(
            TemplateComposer.Compose(effective, title, subtitle, panelTitle, shapes, TemplateLayer.Preview, AudienceOf(effective)),
            0.25, default).ConfigureAwait(false);

        Overlay background = _studio.AddOverlay(ImageOverlay(baseTemplate.Name + " Background", bgPath));
        Overlay frame = _studio.AddOverlay(ImageOverlay(baseTemplate.Name + " Frame", framePath));

        StudioScene scene = _studio.AddScene(
            look is not null && look.Id != baseTemplate.Id
                ? baseTemplate.Name + " · " + look.Name : baseTemplate.Name);

        scene.Overlays.Add(new SceneOverlay
        {
            OverlayId = background.Id,
            Frame = new RectD(0, 0, 1920, 1080),
            ZIndex = BackgroundZ,
        });
        scene.Overlays.Add(new SceneOverlay
        {
            OverlayId = frame.Id,
            Frame = new RectD(0, 0, 1920, 1080),
            ZIndex = FrameZ,
        });

        IReadOnlyList<Guid> cameras = OrderedCameras();
        // An empty slot adds null, so SlotLayerIds stays index-aligned with the slots.
        List<Guid?> layerIds = [];

        // shapes is read at every slot index reached here, so it must hold an entry for each of
        // them.
        for (int i = 0; i < effective.Spec.Slots.Count; i++)
        {
            // Fewer cameras than slots leaves the slot empty.
            if (i >= cameras.Count) { layerIds.Add(null); continue; }

            TemplateSlot slot = effective.Spec.Slots[i];
            CameraShape shape = shapes[i];

            // Slot layers sit at z 0 to n-1, between BackgroundZ (-100) and FrameZ (50). With 3
            // slots they are 0, 1 and 2.
            SceneSource layer = new()
            {
                SourceId = cameras[i],
                Frame = slot.Rect,
                ZIndex = i,
                IsVisible = true,
                CropRect = TemplateLayouts.CropFor(slot.Rect.Width, slot.Rect.Height),
                // Only a shape of another kind than the default is stored on the layer.
                Shape = shape.Kind != default
                    ? new CameraShape { Kind = shape.Kind, Points = shape.Points }
                    : null,
            };
            scene.Sources.Add(layer);
            layerIds.Add(layer.Id);
        }

        // The shapes are copied, so later slot edits replace entries in the scene's own list.
        scene.TemplateInfo = new SceneTemplateInfo
        {
            TemplateId = baseTemplate.Id,
            Title = title,
            Subtitle = subtitle,
            PanelTitle = panelTitle,
            FrameOverlayId = frame.Id,
            BackgroundOverlayId = background.Id,
            SlotLayerIds = layerIds,
            SlotShapes = shapes.Select(s => new CameraShape { Kind = s.Kind, Points = s.Points }).ToList(),
            LookId = effective.LookId,
        };
        scene.PreviewImageData = preview;
        scene.KeyboardShortcut = OverlayShortcuts.NextFree(_studio.Scenes, _studio.Overlays);

        _studio.SelectedSceneId = scene.Id;
        _studio.TriggerAutosave();
        return scene;
    }

    /// <summary>The template a scene currently uses — base plus whatever look is on it.</summary>
    public static SceneTemplate? EffectiveTemplate(SceneTemplateInfo info)
    {
        SceneTemplate? baseTemplate = TemplateCatalog.ById(info.TemplateId);
        if (baseTemplate is null) { return null; }

        // An unknown or missing look gives the base alone.
        SceneTemplate? look = TemplateCatalog.ById(info.LookId);
        return look is null ? baseTemplate : baseTemplate.Styled(look);
    }

    /// <summary>
    /// Changes what is written on a template scene and redraws it. No-op when the scene is not one.
    /// </summary>
    public async Task UpdateTextAsync(Guid sceneId, string title, string subtitle, string panelTitle)
    {
        SceneTemplateInfo? info = _studio.SceneById(sceneId)?.TemplateInfo;
        if (info is null) { return; }

        info.Title = title;
        info.Subtitle = subtitle;
        info.PanelTitle = panelTitle;

        // Only the frame and preview are redrawn. The background is left as it is.
        await RedrawAsync(sceneId, background: false).ConfigureAwait(false);
    }

    /// <summary>
    /// One slot's shape changed. Stores a copy, puts it on the slot's layer and redraws the frame.
    /// </summary>
    public async Task SetSlotShapeAsync(Guid sceneId, int slot, CameraShape shape)
    {
        StudioScene? scene = _studio.SceneById(sceneId);
        SceneTemplateInfo? info = scene?.TemplateInfo;
        // An out-of-range slot, or a scene that is not a template scene, is ignored.
        if (scene is null || info is null || slot < 0 || slot >= info.SlotShapes.Count) { return; }

        // The copy, not the caller's object — the caller keeps editing its own instance.
        info.SlotShapes[slot] = new CameraShape { Kind = shape.Kind, Points = shape.Points };

        // The slot's layer carries the shape too.
        if (slot < info.SlotLayerIds.Count && info.SlotLayerIds[slot] is { } layerId &&
            scene.Sources.FirstOrDefault(s => s.Id == layerId) is { } layer)
        {
            // The default kind is stored as null on the layer, the same rule used when the layer
            // is created.
            layer.Shape = shape.Kind != default
                ? new CameraShape { Kind = shape.Kind, Points = shape.Points }
                : null;
        }

        await RedrawAsync(sceneId, background: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts another look on a template scene and redraws frame and background. Slots still on the
    /// current look's default shape take the new look's default; reshaped slots keep theirs.
    /// </summary>
    public async Task SetLookAsync(Guid sceneId, string lookId)
    {
        StudioScene? scene = _studio.SceneById(sceneId);
        SceneTemplateInfo? info = scene?.TemplateInfo;
        if (scene is null || info is null) { return; }

        SceneTemplate? baseTemplate = TemplateCatalog.ById(info.TemplateId);
        if (baseTemplate is null) { return; }

        SceneTemplate current = EffectiveTemplate(info) ?? baseTemplate;
        SceneTemplate? look = TemplateCatalog.ById(lookId);
        // An unknown lookId falls back to the plain base template.
        SceneTemplate next = look is null ? baseTemplate : baseTemplate.Styled(look);

        for (int i = 0; i < info.SlotShapes.Count && i < current.Spec.Slots.Count; i++)
        {
            // A shape that differs from the current look's default was set by the user and is
            // kept.
            if (!info.SlotShapes[i].Equals(current.DefaultShape(i))) { continue; }

            CameraShape shape = next.DefaultShape(i);
            info.SlotShapes[i] = new CameraShape { Kind = shape.Kind, Points = shape.Points };

            if (i < info.SlotLayerIds.Count && info.SlotLayerIds[i] is { } layerId &&
                scene.Sources.FirstOrDefault(s => s.Id == layerId) is { } layer)
            {
                layer.Shape = shape.Kind != default
                    ? new CameraShape { Kind = shape.Kind, Points = shape.Points }
                    : null;
            }
        }

        // LookId must be stored before the redraw, because RedrawAsync reads the template from it.
        info.LookId = next.LookId;
        await RedrawAsync(sceneId, background: true).ConfigureAwait(false);
    }

    // ── Redraw and cleanup ─────────────────────────────────────────

    private int Users(Guid overlayId) =>
        _studio.Scenes.Count(s => s.TemplateInfo is { } t && (t.FrameOverlayId == overlayId || t.BackgroundOverlayId == overlayId));

    private async Task RedrawAsync(Guid sceneId, bool background)
    {
        // The counter is bumped before the first await and before the scene checks, so a call that
        // returns early still makes any redraw already in flight drop its pictures.
        int generation = _generation[sceneId] = _generation.GetValueOrDefault(sceneId) + 1;

        StudioScene? scene = _studio.SceneById(sceneId);
        SceneTemplateInfo? info = scene?.TemplateInfo;
        if (scene is null || info is null) { return; }

        SceneTemplate? template = EffectiveTemplate(info);
        if (template is null) { return; }

        // The picture follows the scene's own shapes, so one the user redrew does not snap back.
        List<CameraShape> shapes = info.SlotShapes.Count > 0
            ? [.. info.SlotShapes]
            : [.. template.ResolvedShapes()];

        string? framePath = await WriteAsync(template, info.Title, info.Subtitle, info.PanelTitle, shapes, TemplateLayer.Frame).ConfigureAwait(false);
        // When the background is not requested, bgPath stays null and the background overlay is
        // left as it is.
        string? bgPath = background
            ? await WriteAsync(template, info.Title, info.Subtitle, info.PanelTitle, shapes, TemplateLayer.Background).ConfigureAwait(false)
            : null;

        byte[]? preview = await _renderer.RenderPngAsync(
            TemplateComposer.Compose(template, info.Title, info.Subtitle, info.PanelTitle, shapes, TemplateLayer.Preview, AudienceOf(template)),
            0.25, default).ConfigureAwait(false);

        // A newer redraw of this scene started while these pictures were being written. Keeping
        // them would put an older picture in the file than the one on screen.
        if (generation != _generation[sceneId])
        {
            // Only the files this call wrote are removed. The overlays and the preview stay as the
            // newer redraw leaves them.
            Delete(framePath);
            Delete(bgPath);
            return;
        }

        List<string> stale = [];

        if (framePath is not null)
        {
            info.FrameOverlayId = Replace(scene, info.FrameOverlayId, framePath, template.Name + " Frame", FrameZ, stale);
        }

        // Scenes that record no background overlay never get one from a redraw.
        if (bgPath is not null && info.BackgroundOverlayId is { } bgId)
        {
            info.BackgroundOverlayId = Replace(scene, bgId, bgPath, template.Name + " Background", BackgroundZ, stale);
        }

        // A preview that failed to render keeps the previous one.
        scene.PreviewImageData = preview ?? scene.PreviewImageData;
        _studio.TriggerAutosave();

        // Old files are deleted only after the overlays point at the new paths and autosave is
        // triggered, so no saved state refers to a deleted file.
        foreach (string path in stale) { Delete(path); }
    }

    /// <summary>
    /// Puts a new picture in an overlay. The overlay is changed in place when this scene is its
    /// only user; otherwise the scene gets an overlay of its own, so the other scenes keep theirs.
    /// </summary>
    private Guid Replace(StudioScene scene, Guid overlayId, string path, string name, int z, List<string> stale)
    {
        // Users counts only the frame and background references in template info, this scene's
        // included. One or zero users means no other template scene records this overlay.
        if (_studio.OverlayById(overlayId) is { } existing && Users(overlayId) <= 1)
        {
            // The old file is not deleted here. It goes to the caller's list and is removed once
            // the swap is complete.
            stale.Add(existing.ImagePath);
            existing.ImagePath = path;
            return existing.Id;
        }

        Overlay fresh = _studio.AddOverlay(ImageOverlay(name, path));

        // The shared overlay keeps its picture for the other scenes. Only this scene's placement
        // is pointed at the new overlay, or a new placement is added at z if none exists.
        if (scene.Overlays.FirstOrDefault(o => o.OverlayId == overlayId) is { } placement)
        {
            placement.OverlayId = fresh.Id;
        }
        else
        {
            scene.Overlays.Add(new SceneOverlay
            {
                OverlayId = fresh.Id,
                Frame = new RectD(0, 0, 1920, 1080),
                ZIndex = z,
            });
        }
        return fresh.Id;
    }

    private static void Delete(string? path)
    {
        // A file that raises IOException is left in place. Other exceptions propagate.
        try { if (path is not null && File.Exists(path)) { File.Delete(path); } }
        catch (IOException) { }
    }

    /// <summary>
    /// Removes template pictures no scene uses any more. Only image overlays whose file lies in
    /// the template folder are touched.
    /// </summary>
    public void DeleteUnusedPictures()
    {
        // Scenes without a background contribute Guid.Empty.
        HashSet<Guid> used = _studio.Scenes
            .Where(s => s.TemplateInfo is not null)
            .SelectMany(s => new[] { s.TemplateInfo!.FrameOverlayId, s.TemplateInfo.BackgroundOverlayId ?? Guid.Empty })
            .ToHashSet();

        // This is a snapshot, because RemoveOverlay changes the collection inside the loop.
        foreach (Overlay overlay in _studio.Overlays.ToList())
        {
            if (overlay.Type != OverlayType.Image) { continue; }

            string? path = overlay.ImagePath;
            // The prefix test ignores case.
            if (path is null || !path.StartsWith(TemplateDirectory, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (used.Contains(overlay.Id)) { continue; }

            // Still placed on some scene: keep it.
            if (!_studio.Scenes.Any(s => s.Overlays.Any(o => o.OverlayId == overlay.Id)))
            {
                _studio.RemoveOverlay(overlay.Id);
                Delete(path);
            }
        }
    }
}
