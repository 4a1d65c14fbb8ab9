using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Overlays;

namespace PelvaLia.Core.Suite;

/// <summary>The on-air receive path for SnapPresenter's dynamic media.</summary>
/// <remarks>
/// Occupies one persistent group overlay. New media replaces the old after the old has faded out,
/// driven here by a timer posted to the dispatcher. SnapPresenter owns when it appears; the display
/// side only receives and shows.
/// </remarks>
public sealed class DynamicMediaRelay
{
    private readonly Studio _s;
    private readonly Func<bool> _isBlackout;

    /// <summary>A pending replacement; cancelled when the next one replaces it.</summary>
    private IAppTimer? _replacement;
    /// <summary>
    /// Replace and Hide bump this counter, and Present only runs if it still holds the value it
    /// captured. A timer that fires after a newer Replace or a Hide therefore puts nothing stale on
    /// air.
    /// </summary>
    private int _generation;

    /// <summary>
    /// The preference key for whether this player takes pushed media. While it is off no further
    /// media is taken; clearing still goes through.
    /// </summary>
    public const string ReceivesSuiteKey = "dynamicMediaReceivesSuite";

    /// <summary>File-name prefix of a cached dynamic-media image.</summary>
    public const string DynamicMediaImagePrefix = "snappresenter-dynmedia-";

    /// <summary>File-name prefix of a cached slideshow image.</summary>
    public const string SlideshowImagePrefix = "snappresenter-slideshow-";

    /// <summary>File-name prefix of a cached flow background image.</summary>
    public const string FlowBackgroundImagePrefix = "snappresenter-flowbg-";

    /// <summary>Z-order of the flow Background placement, at the back of the stack.</summary>
    public const int FlowBackgroundZIndex = -1000;

    public DynamicMediaRelay(Studio studio, Func<bool> isBlackout)
    {
        _s = studio;
        _isBlackout = isBlackout;
    }

    /// <summary>
    /// Where pushed media is cached. Only files inside this folder are deleted by
    /// <see cref="PurgePushedDynamicScenes"/>.
    /// </summary>
    public string PushedMediaDirectory => Path.Combine(_s.Paths.AppDataDirectory, "PushedMedia");

    /// <summary>Whether this player takes media pushed from SnapSuite. On by default.</summary>
    public bool ReceivesSuiteMedia
    {
        get => _s.Preferences.GetBool(ReceivesSuiteKey, true);
        set => _s.Preferences.SetBool(ReceivesSuiteKey, value);
    }

    /// <summary>The newest slideshow from SnapPresenter, if one has been pushed this session.</summary>
    public string? SlideshowPath { get; private set; }

    /// <summary>What the player is currently showing as a Dynamic Scene.</summary>
    public string ShowingKind { get; private set; } = "none";

    /// <summary>Whether a Dynamic Scene is up (slideshows never clear SnapPresenter's scripture or lyric).</summary>
    private bool _otherContentUp;

    /// <summary>Whether the thing currently on air is the slideshow the relay put there for idling.</summary>
    private bool _showingSlideshow;

    /// <summary>The persistent group overlay, if one has been created this session.</summary>
    public Overlay? Existing => DynamicMediaOverlays.Existing(_s);

    /// <summary>Slideshows only show while nothing else from SnapPresenter is up and the screen is not blacked out.</summary>
    private bool SlideshowMayShow => SlideshowPath != null && !_otherContentUp && !_isBlackout();

    /// <summary>
    /// Shows new pushed media on the persistent overlay, or clears it for "none". Bookmarks are
    /// cleared so the player loads the media from its path alone.
    /// </summary>
    public void Replace(string kind, string? text, string? path, string title, bool isSlideshow = false)
    {
        // With receiving turned off, new media is refused but "none" still goes through, so
        // whatever is up can always be cleared.
        if (kind != "none" && !ReceivesSuiteMedia)
        {
            return;
        }

        // A slideshow does not count as other content, so SlideshowMayShow stays true while it is
        // on air.
        if (isSlideshow)
        {
            _showingSlideshow = true;
            _otherContentUp = false;
        }
        else if (kind == "none")
        {
            // A clear falls back to the slideshow when one may show. If the slideshow is already
            // up it is left alone, with no fade and no blanking.
            _otherContentUp = false;
            if (SlideshowPath != null && SlideshowMayShow)
            {
                if (!_showingSlideshow)
                {
                    RestoreSlideshowIfIdle();
                }
                return;
            }
            // There is no slideshow to fall back to, so the overlay is blanked below.
            _showingSlideshow = false;
        }
        else
        {
            // Any other pushed content holds the slideshow back until it is cleared.
            _otherContentUp = true;
            _showingSlideshow = false;
        }

        var overlay = DynamicMediaOverlays.EnsurePersistentReady(_s);
        var generation = ++_generation;

        _replacement?.Dispose();
        _replacement = null;

        // Read before SetVisible(false) below. When nothing was on screen there is nothing to
        // fade, so the new media comes up at once.
        var wasShowing = IsShown(overlay);
        SetVisible(overlay, false);
        if (!wasShowing)
        {
            Present();
            return;
        }

        // Fade the old one out before the new comes up, so a slide change never shows both at once.
        _replacement = _s.Timers.Create(() => _s.Dispatcher.Post(Present));
        // Waits at least 0.1 s. For example, a transition duration of 0 gives a 0.1 s wait, and
        // 0.4 gives 0.4 s.
        _replacement.Start(TimeSpan.FromSeconds(Math.Max(0.1, overlay.EffectiveTransitionDuration)));

        void Present()
        {
            if (generation != _generation)
            {
                return;
            }

            ShowingKind = kind;
            // Lyrics and scripture both render as "text". ShowingKind keeps the pushed kind so
            // ClearIfShowing can tell them apart.
            overlay.DynamicMediaKind = kind is "lyrics" or "scripture" ? "text" : kind;
            overlay.DynamicMediaText = text;
            // At most one of ImagePath and VideoPath is set; the other is nulled so the previous
            // media's file is not loaded.
            overlay.ImagePath = kind == "image" ? path : null;
            overlay.VideoPath = kind == "video" ? path : null;
            overlay.ImageBookmark = null;
            overlay.VideoBookmark = null;
            // For "none" the overlay stays hidden; it was already hidden before the wait.
            if (kind != "none")
            {
                overlay.Frame = DynamicMediaLayout.PlacementFrame(DynamicMediaLayout.PlacementFor(overlay),
                    overlay.DynamicMediaSide);
                SetVisible(overlay, true);
            }
            _s.TriggerAutosave();
        }
    }

    /// <summary>Clears to the idle screen, or back to the slideshow when one may show.</summary>
    public void Clear() => Replace("none", "", null, "");

    /// <summary>
    /// Only clears when the current media is of this kind, so clearing one kind never removes a
    /// different kind that replaced it. ShowingKind changes only when Present runs, so during a
    /// fade it still names the outgoing media.
    /// </summary>
    public void ClearIfShowing(string kind)
    {
        if (Existing != null && ShowingKind == kind)
        {
            Clear();
        }
    }

    /// <summary>
    /// Hides the media WITHOUT forgetting what was up: `ShowingKind` and the overlay's content are
    /// untouched on purpose; only `Replace()` above resets them.
    /// </summary>
    public void Hide()
    {
        var overlay = Existing;
        if (overlay is null || (!IsShown(overlay) && _replacement is null))
        {
            return;
        }
        // Bumping the generation drops any Present still waiting on the timer.
        _showingSlideshow = false;
        _generation++;
        _replacement?.Dispose();
        _replacement = null;
        SetVisible(overlay, false);
    }

    /// <summary>Holds the newest slideshow and shows it when nothing else is on screen.</summary>
    public void ReceiveSlideshow(string? path)
    {
        // A null path forgets the slideshow. The screen is cleared only if the slideshow is what
        // is on air.
        if (path == null)
        {
            SlideshowPath = null;
            if (_showingSlideshow)
            {
                _showingSlideshow = false;
                Clear();
            }
            return;
        }

        // Kept even when it cannot show now, so RestoreSlideshowIfIdle can bring it up later.
        SlideshowPath = path;
        if (SlideshowMayShow)
        {
            Replace("image", "", path, "SnapPresenter Slideshow", true);
        }
    }

    /// <summary>Puts the slideshow back when nothing else is up.</summary>
    public void RestoreSlideshowIfIdle()
    {
        // Skipped while the slideshow is already up, so it is not faded out and back in.
        if (SlideshowPath != null && !_showingSlideshow && SlideshowMayShow)
        {
            Replace("image", "", SlideshowPath, "SnapPresenter Slideshow", true);
        }
    }

    /// <summary>
    /// Counts as shown when the group flag or any placement in any scene is visible.
    /// </summary>
    private bool IsShown(Overlay overlay) => overlay.IsVisible || _s.Scenes.Any(sc =>
        sc.Overlays.Any(p => p.OverlayId == overlay.Id && p.IsVisible));

    /// <summary>
    /// Shows or hides the group and its SceneOverlay placements in every scene together, re-framing
    /// each placement. In the active scene a changed placement goes through `SetPlacementVisible`;
    /// elsewhere the flag is recorded directly. Nothing is shown during a blackout.
    /// </summary>
    private void SetVisible(Overlay overlay, bool visible)
    {
        // During a blackout a request to show is turned into a hide, so nothing comes up until
        // ApplyBlackout(false).
        if (visible && _isBlackout())
        {
            visible = false;
        }
        overlay.IsVisible = visible;
        foreach (var scene in _s.Scenes)
        {
            var placements = scene.Overlays.Where(p => p.OverlayId == overlay.Id).ToList();
            if (placements.Count == 0)
            {
                continue;
            }
            foreach (var placement in placements)
            {
                // Every placement is re-framed, including ones whose visibility does not change.
                placement.Frame = DynamicMediaOverlays.FrameIn(overlay, scene);
                if (placement.IsVisible == visible)
                {
                    continue;
                }
                if (scene.Id == _s.ActiveSceneId)
                {
                    _s.SetPlacementVisible(placement, overlay, visible);
                }
                else
                {
                    placement.IsVisible = visible;
                }
            }
            if (visible)
            {
                RaiseToTop(overlay.Id, scene);
            }
        }
        _s.TriggerAutosave();
    }

    /// <summary>
    /// Raises every placement of this overlay in this scene to one Z-order value above whatever
    /// else in the scene already paints there. Placements already above that are left as they are.
    /// </summary>
    public static void RaiseToTop(Guid overlayId, StudioScene scene)
    {
        // Example: sources up to Z 3 and other placements up to Z 7 give topZ 7. A placement at 5
        // becomes 8, and one at 10 stays at 10. In an empty scene topZ is 0, so placements at 0 or
        // below become 1.
        var topZ = Math.Max(scene.Sources.Select(x => x.ZIndex).DefaultIfEmpty(0).Max(),
            scene.Overlays.Where(p => p.OverlayId != overlayId).Select(p => p.ZIndex).DefaultIfEmpty(0).Max());
        foreach (var placement in scene.Overlays.Where(p => p.OverlayId == overlayId && p.ZIndex <= topZ))
        {
            placement.ZIndex = topZ + 1;
        }
    }

    /// <summary>
    /// Hides the persistent media and the flow Background during a blackout, and afterwards brings
    /// back whichever still has content. Only overlays placed in the active scene are touched.
    /// </summary>
    public void ApplyBlackout(bool isBlackout)
    {
        foreach (var overlay in new[] { Existing, FlowBackground })
        {
            if (overlay is null)
            {
                continue;
            }
            // Groups not placed in the active scene are skipped, even when they hold content.
            if (_s.ActiveScene?.Overlays.Any(p => p.OverlayId == overlay.Id) != true)
            {
                continue;
            }
            if (isBlackout)
            {
                SetVisible(overlay, false);
            }
            else if (overlay.DynamicMediaKind != "none")
            {
                SetVisible(overlay, true);
            }
        }
    }

    /// <summary>
    /// The one overlay the flow Background places on. Strictly the group's own name, never a
    /// wildcard, so no other group whose name merely contains it is admitted.
    /// </summary>
    public Overlay? FlowBackground => _s.Overlays.FirstOrDefault(o =>
        o.Type == OverlayType.DynamicMedia && o.Name == "SnapPresenter Background");

    /// <summary>
    /// Puts (or, for "none", just blanks) the flow Background on live in the active scene, at the
    /// back of the stack. Independent of the replacement above: content is set first and placement
    /// second, with no fade. A kind it does not recognise, or an image without a path, does nothing.
    /// </summary>
    public void SetFlowBackground(string kind, string? imagePath)
    {
        if (kind != "image" && kind != "none")
        {
            return;
        }
        if (kind == "image" && imagePath is null)
        {
            return;
        }

        var overlay = FlowBackground;
        if (overlay is null)
        {
            overlay = OverlayFactory.DynamicMedia("SnapPresenter Background");
            // FlowBackground finds the group by this exact name, so it must match for the group to
            // be found and reused later.
            overlay.Name = "SnapPresenter Background";
            _s.AddOverlay(overlay);
        }

        var scene = _s.ActiveScene;
        // With no active scene the group is created but nothing is placed or shown.
        if (scene is null)
        {
            return;
        }

        var placement = scene.Overlays.FirstOrDefault(p => p.OverlayId == overlay.Id);
        if (placement is null)
        {
            // Added straight to the active scene's list instead of going through
            // DynamicMediaOverlays.AddToScene's own routing.
            placement = new SceneOverlay
            {
                OverlayId = overlay.Id,
                Frame = DynamicMediaOverlays.FrameIn(overlay, scene),
                IsVisible = false,
                ZIndex = FlowBackgroundZIndex,
            };
            scene.Overlays.Add(placement);
        }
        // An existing placement may have been raised by an earlier SetVisible, so it is pushed
        // back to the bottom.
        placement.ZIndex = FlowBackgroundZIndex;

        if (kind == "none")
        {
            // Setting "none" keeps ApplyBlackout from bringing the background back when a blackout
            // ends.
            overlay.DynamicMediaKind = "none";
            SetVisible(overlay, false);
            return;
        }

        overlay.ImagePath = imagePath;
        overlay.ImageBookmark = null;
        overlay.DynamicMediaKind = "image";
        overlay.Frame = DynamicMediaLayout.PlacementFrame(overlay.DynamicMediaMediaPlacement,
            overlay.DynamicMediaSide);
        placement.Frame = DynamicMediaOverlays.FrameIn(overlay, scene);
        // SetVisible is called only when the placement is hidden. During a blackout it still stays
        // hidden.
        if (!placement.IsVisible)
        {
            SetVisible(overlay, true);
        }

        // Re-asserted because SetVisible raises visible placements to the top of the stack.
        placement.ZIndex = FlowBackgroundZIndex;
    }

    /// <summary>
    /// Writes a base64 image as {prefix}{revision}.jpg in the app data folder, removing older files
    /// with the same prefix. Returns the path, or null when the data is not a usable image or cannot
    /// be written, so callers can leave what is on screen.
    /// </summary>
    public string? WriteMirroredImage(string base64, int revision, string prefix)
    {
        byte[] bytes;
        // Data that is not valid base64 returns null rather than throwing.
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        if (bytes.Length == 0)
        {
            return null;
        }

        var directory = _s.Paths.AppDataDirectory;
        // For example, prefix "snappresenter-slideshow-" with revision 12 gives
        // "snappresenter-slideshow-12.jpg". The extension is always .jpg whatever the bytes are.
        var path = Path.Combine(directory, $"{prefix}{revision}.jpg");
        try
        {
            Directory.CreateDirectory(directory);
            foreach (var old in Directory.EnumerateFiles(directory, prefix + "*"))
            {
                // A file that cannot be deleted because of an IOException is left behind, and the
                // new file is still written.
                try { File.Delete(old); } catch (IOException) { }
            }
            File.WriteAllBytes(path, bytes);
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _s.Log.Warn("SnapPresenter", "Could not write a mirrored image: " + error.Message);
            return null;
        }
    }

    /// <summary>How many temporary SnapPresenter Dynamic Scenes are sitting in this show right now.</summary>
    public int PushedDynamicSceneCount => _s.Scenes.Count(x => x.IsPushedDynamic);

    /// <summary>
    /// Removes every temporary SnapPresenter Dynamic Scene and the Scene Overlay Groups only they used,
    /// plus the cached files they pointed at. Nothing a show author made themselves is touched: a Scene
    /// Overlay Group the ordinary way has `IsPushedDynamic` false and stays, and so does any Group a
    /// kept scene still places (SceneOverlay.OverlayId).
    ///
    /// A scene `Studio.RemoveScene` refuses to remove has its flag cleared instead, so it stays as an
    /// ordinary one.
    /// </summary>
    public int PurgePushedDynamicScenes()
    {
        var doomed = _s.Scenes.Where(x => x.IsPushedDynamic).ToList();
        if (doomed.Count == 0)
        {
            return 0;
        }

        var doomedIds = doomed.Select(x => x.Id).ToHashSet();
        // Groups placed by any scene that is being kept; these must survive the purge.
        var stillReferenced = _s.Scenes.Where(x => !doomedIds.Contains(x.Id))
            .SelectMany(x => x.Overlays.Select(p => p.OverlayId)).ToHashSet();
        // Example: the doomed scenes place groups A and B, and a kept scene places B, so only A is
        // released.
        var released = doomed.SelectMany(x => x.Overlays.Select(p => p.OverlayId))
            .Where(id => !stillReferenced.Contains(id)).ToHashSet();

        // Only a file that sits inside PelvaLia's own push cache may be deleted: an image or video
        // placed through the ordinary file picker is the show author's. The cache root is compared
        // with a trailing separator so a sibling folder sharing its name as a prefix does not match.
        var cacheRoot = Path.GetFullPath(PushedMediaDirectory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // Case-insensitive, so one file reached through differently cased paths is deleted only
        // once.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // File paths are collected before the groups are removed, because the groups cannot be
        // read afterwards.
        foreach (var o in _s.Overlays.Where(o => released.Contains(o.Id)))
        {
            foreach (var path in new[] { o.ImagePath, o.VideoPath })
            {
                // Empty paths are skipped before Path.GetFullPath, which throws on an empty
                // string.
                if (path != null && path.Length > 0 && Path.GetFullPath(path).StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(path);
                }
            }
        }

        foreach (var id in released)
        {
            _s.RemoveOverlay(id);
        }

        foreach (var scene in doomed)
        {
            // RemoveScene returns false when it refuses a scene. That scene then stays as an
            // ordinary one and is no longer counted by PushedDynamicSceneCount.
            if (!_s.RemoveScene(scene.Id))
            {
                scene.IsPushedDynamic = false;
            }
        }

        // Files go last, after nothing in the show points at them. A failed delete is ignored.
        foreach (var path in files)
        {
            try { File.Delete(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }

        _s.TriggerAutosave();
        // The count includes scenes that were kept as ordinary ones because RemoveScene refused
        // them.
        _s.Log.Info("WordOnTop", $"Purged {doomed.Count} pushed Dynamic Scene{(doomed.Count == 1 ? "" : "s")}");
        return doomed.Count;
    }
}
