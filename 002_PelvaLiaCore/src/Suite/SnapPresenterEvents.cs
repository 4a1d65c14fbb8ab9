using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelvaLia.Core.Models;
using PelvaLia.Core.Net;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Suite;

/// <summary>The studio's handling of SnapPresenter's actions: lyrics to program, a scene change, a lower
/// third, a camera recall, a dynamic item, the flow background, scripture and blackout.
///
/// The host supplies its own camera handling and companion fan-out through the
/// <see cref="CameraRequested"/> and <see cref="CompanionBroadcast"/> actions. The preferences and the
/// bridge state are read live on every event.</summary>
public sealed class SnapPresenterEvents : ISnapPresenterHandler
{
    /// <summary>The lower third this puts on air when a song starts, one overlay reused and rewritten
    /// rather than stacking a fresh one each time.</summary>
    public const string LyricsOverlayName = "SnapPresenter";

    /// <summary>Whether this studio sends SnapPresenter's lyrics to air. It keys beside the other
    /// persisted preferences.</summary>
    public const string LyricsToProgramKey = "snapPresenterLyricsToProgram";

    private readonly Studio _studio;
    private readonly SnapPresenterBridgeState _bridge;
    private readonly DynamicMediaRelay _relay;

    /// <summary>Builds the handler over the studio it acts on, the bridge's state and the media relay.</summary>
    public SnapPresenterEvents(Studio studio, SnapPresenterBridgeState bridge, DynamicMediaRelay relay)
    {
        _studio = studio;
        _bridge = bridge;
        _relay = relay;
    }

    /// <summary>The host's reaction to a camera request.</summary>
    public Action<string, bool>? CameraRequested { get; set; }

    /// <summary>The host's push to its companion clients.</summary>
    public Action<string, Dictionary<string, string>>? CompanionBroadcast { get; set; }

    /// <summary>Whether this studio sends SnapPresenter's lyrics output to air.</summary>
    public bool LyricsToProgram
    {
        get => _studio.Preferences.GetBool(LyricsToProgramKey, false);
        set
        {
            _studio.Preferences.SetBool(LyricsToProgramKey, value);
            // Bringing it on raises the line SnapPresenter last sent, at once rather than from the next
            // one; off, only the lyrics come down, anything else the relay shows is left.
            if (!value)
            {
                _relay.ClearIfShowing("lyrics");
            }
            else
            {
                // Turning the switch on also opens the relay to suite media. Turning it off leaves
                // that flag as it was.
                _relay.ReceivesSuiteMedia = true;
                // Only a connected bridge with a non-blank last line is replayed. Otherwise the
                // lyrics appear with the next slide.
                if (_bridge.IsConnected && !string.IsNullOrWhiteSpace(_bridge.LastSlideText))
                {
                    _relay.Replace("lyrics", _bridge.LastSlideText, null, _bridge.LastSongTitle);
                }
            }
        }
    }

    /// <summary>A slide change: lyrics to program, the scene, the lower third, the PTZ recall and the
    /// companion push, each behind its own switch.</summary>
    public void SlideChange(PresenterSlideChange c)
    {
        if (LyricsToProgram)
        {
            if (string.IsNullOrWhiteSpace(c.SlideText))
            {
                // A blank slide takes the lyrics down only if lyrics are what the relay shows. Any
                // other item stays on air.
                _relay.ClearIfShowing("lyrics");
            }
            else if (_relay.ShowingKind != "lyrics" || _relay.Existing?.DynamicMediaText != c.SlideText)
            {
                // This is reached only when the relay shows another kind or a different line, so a
                // repeated event for the line already on air does not rewrite it.
                _relay.Replace("lyrics", c.SlideText, null, c.SongTitle);
            }
        }
        if (_bridge.AutoScene && c.SceneName is { } sceneName)
        {
            // Scenes are matched by exact, case-sensitive name. The first match wins, and an
            // unknown name changes nothing.
            var scene = _studio.Scenes.FirstOrDefault(s => s.Name == sceneName);
            if (scene is not null)
            {
                _studio.ActivateScene(scene.Id);
            }
        }
        // Both the bridge switch and the slide's own flag must be on. A slide with no song title
        // never raises the lower third.
        if (_bridge.AutoLowerThird && c.AutoLowerThird && c.SongTitle.Length > 0)
        {
            ShowLowerThird(c.SongTitle, c.SongArtist);
        }
        // This needs a preset on the slide and a configured PTZ source. With no PTZ controller in
        // the studio the recall is skipped.
        if (_bridge.AutoPtz && c.PtzPreset is { } preset && _bridge.PtzSourceId is { } source)
        {
            _studio.Ptz?.RecallPreset(source, CameraMovement.PresetIndex(preset));
        }
        // This is sent on every slide, whatever the switches above say. The scores use the
        // invariant culture so their format does not follow the machine's locale.
        CompanionBroadcast?.Invoke("companionPresenterSlide", new()
        {
            ["songTitle"] = c.SongTitle,
            ["songArtist"] = c.SongArtist,
            ["slideText"] = c.SlideText,
            ["slideLabel"] = c.SlideLabel,
            ["slideIndex"] = c.SlideIndex.ToString(),
            ["totalSlides"] = c.TotalSlides.ToString(),
            ["nextSlideText"] = c.NextSlideText,
            ["setlistIndex"] = c.SetlistIndex.ToString(),
            ["totalInSetlist"] = c.TotalInSetlist.ToString(),
            ["currentScore"] = c.CurrentScore.ToString(CultureInfo.InvariantCulture),
            ["nextScore"] = c.NextScore.ToString(CultureInfo.InvariantCulture)
        });
    }

    /// <summary>Shows the named lower third: created once, then rewritten per song, added to the active
    /// scene when missing there and made visible.</summary>
    public Overlay ShowLowerThird(string primary, string secondary)
    {
        // The overlay is found by type and name, so a renamed or retyped one is no longer reused
        // and a fresh one is created.
        var overlay = _studio.Overlays.FirstOrDefault(o => o.Type == OverlayType.LowerThird && o.Name == LyricsOverlayName);
        if (overlay is null)
        {
            overlay = OverlayFactory.LowerThird(LyricsOverlayName, primary, secondary);
            _studio.AddOverlay(overlay);
        }
        overlay.PrimaryText = primary;
        overlay.SecondaryText = secondary;
        var scene = _studio.ActiveScene;
        // It is added only once per scene. With no active scene it is placed nowhere but is still
        // made visible and saved.
        if (scene is not null && scene.Overlays.All(p => p.OverlayId != overlay.Id))
        {
            _studio.AddOverlayToScene(scene, overlay, false);
        }
        _studio.SetOverlayVisible(overlay, true);
        _studio.TriggerAutosave();
        return overlay;
    }

    /// <summary>Passes a camera request on to the host.</summary>
    public void RequestCamera(string cameraId, bool on) => CameraRequested?.Invoke(cameraId, on);

    /// <summary>Puts a dynamic item on air: text directly, an image written out through the relay, a
    /// slideshow picture handed to the relay's slideshow, or nothing for "none".</summary>
    public void DynamicMedia(PresenterDynamicMedia m)
    {
        switch (m.ActiveKind)
        {
            case "text":
                _relay.Replace("text", m.Text ?? "", null, LyricsOverlayName);
                break;
            // The guard covers both kinds. Video is handled like an image, and either one without
            // image data does nothing.
            case "image" or "video" when m.ImageBase64 is { } b64:
                // A failed write gives null and leaves whatever is on air unchanged.
                if (_relay.WriteMirroredImage(b64, m.Revision, "snappresenter-dynmedia-") is { } file)
                {
                    _relay.Replace("image", "", file, LyricsOverlayName);
                }
                break;
            case "none":
                // This clears whatever the relay shows, not only a dynamic item.
                _relay.Clear();
                break;
            // This guarded case must stay above the bare "slideshow" case, which would otherwise
            // take every slideshow event.
            case "slideshow" when m.ImageBase64 is { } slideB64:
                if (_relay.WriteMirroredImage(slideB64, m.Revision, "snappresenter-slideshow-") is { } slideFile)
                {
                    _relay.ReceiveSlideshow(slideFile);
                }
                break;
            case "slideshow":
                // No picture came with it: the relay is still told a slideshow is running.
                _relay.ReceiveSlideshow(null);
                break;
        }
    }

    /// <summary>Whether the scripture callout is on screen. Once it goes off, the scripture on program
    /// is cleared, the slideshow comes back if idle and the companions are told.</summary>
    public void ScriptureVisibility(bool isVisible)
    {
        _studio.ScriptureCallouts.SetActiveCalloutVisible(isVisible);
        if (isVisible)
        {
            return;
        }
        // Only what the relay shows as scripture is cleared; nothing else on air is touched.
        _relay.ClearIfShowing("scripture");
        _relay.RestoreSlideshowIfIdle();
        // Only the scripture card clears on the visibility event, never a lyric the companions already hold.
        CompanionBroadcast?.Invoke("companionPresenterScripture", new()
        {
            ["reference"] = "",
            ["version"] = "",
            ["text"] = "",
            ["cleared"] = "true",
        });
    }

    /// <summary>The flow surfaces' background: an image is written out and handed to the relay, "none"
    /// clears it.</summary>
    public void FlowBackground(PresenterFlowBackground b)
    {
        switch (b.Kind)
        {
            // An image without data, and any kind other than image or none, is ignored.
            case "image" when b.ImageBase64 is { } flowB64:
                if (_relay.WriteMirroredImage(flowB64, b.Revision, "snappresenter-flowbg-") is { } file)
                {
                    _relay.SetFlowBackground("image", file);
                }
                break;
            case "none":
                _relay.SetFlowBackground("none", null);
                break;
        }
    }

    /// <summary>A scripture selection: sent on to the companion clients, then, when the callout
    /// integration is on and the reference parses, handed to this studio's scripture callouts.</summary>
    public void Scripture(PresenterScripture s)
    {
        // An empty reference is not broadcast, but it still goes on to the callout step below.
        if (s.Reference.Length > 0)
        {
            CompanionBroadcast?.Invoke("companionPresenterScripture", new()
            {
                ["reference"] = s.Reference,
                ["version"] = s.Version,
                ["text"] = s.Text,
                ["cleared"] = "false",
            });
        }
        // The callout integration is gated here; the companion broadcast above is sent regardless.
        if (!_studio.Settings.ScriptureCalloutIntegrationEnabled)
        {
            return;
        }
        var parsed = BibleData.ParseReference(s.Reference);
        if (parsed is null)
        {
            return;
        }
        // Each call gets a new id, so the same reference sent twice makes two announcements.
        _studio.ScriptureCallouts.HandleCallout(new ScriptureAnnouncement(
            Guid.NewGuid(), s.Reference, s.Version, s.Text, parsed.Book.Name,
            parsed.Chapter, parsed.Verse, parsed.EndVerse, s.Source));
    }

    /// <summary>Blackout on or off, applied through the relay.</summary>
    public void Blackout(bool isBlackout) => _relay.ApplyBlackout(isBlackout);

    /// <summary>Releases the cue camera group and returns the studio's result.</summary>
    public int ReleaseCueCameraGroup() => _studio.ReleaseCueCameraGroup();
}
