using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Overlays;

namespace PelvaLia.Core.State;

/// <summary>The Movie Pack's freeze frame with a name card: the program holds on one frame,
/// drained of colour when the look asks, under the card naming who is on screen.</summary>
public partial class Studio
{
    private const string FreezeCardSlot = "cinematic:freezeCard";
    private FreezeRun? _freeze;

    /// <summary>Whether the freeze frame is holding the program.</summary>
    public bool CinematicFreezeIsActive => _freeze is not null;

    /// <summary>Freezes the program under a name card, or releases a running freeze. The name
    /// and subtitle default to the Cinematic pane's saved card.</summary>
    public void ToggleCinematicFreeze(string? name = null, string? subtitle = null)
    {
        if (_freeze is not null)
        {
            _freeze = null;
            lock (_stageSlots) _stageSlots.Remove(FreezeCardSlot);
            Changed();
            return;
        }
        if (!CinematicUnlocked) return;
        var look = FreezeLook.From(Settings.CinematicStage);
        _freeze = new FreezeRun
        {
            Start = EffectsNow,
            Name = name ?? look.Name,
            Subtitle = subtitle ?? look.Subtitle,
            Look = look,
        };
        Changed();
    }

    /// <summary>Folds a running freeze into this frame's impact and adds its name card above
    /// it; without one the impact passes through and no card is drawn.</summary>
    private (ImpactFrame? Impact, IReadOnlyList<RenderLayer> PostImpactLayers) ApplyCinematicFreeze(
        ImpactFrame? impact, double now, double canvasW, double canvasH)
    {
        if (_freeze is not { } run) return (impact, Array.Empty<RenderLayer>());
        var frozen = (impact ?? new ImpactFrame()) with
        {
            Freeze = true,
            Mono = (impact?.Mono ?? false) || run.Look.Desaturate >= 0.5,
        };
        if (run.Name.Length == 0 && run.Subtitle.Length == 0) return (frozen, Array.Empty<RenderLayer>());
        var card = CinematicCards.NameCard(OverlayEnv.Measurer, run.Name, run.Subtitle, run.Look.IsCentered, canvasW, canvasH, CardAccent);
        lock (_stageSlots) _stageSlots.Add(FreezeCardSlot);
        OverlayRasterizer.Prepare(new OverlayContent(FreezeCardSlot,
            $"{run.Name}|{run.Subtitle}|{run.Look.Style}|{canvasW:0}x{canvasH:0}", OverlayTimings.TextureDensity, () => card));
        return (frozen, new[]
        {
            new RenderLayer
            {
                Kind = LayerKind.Overlay,
                ContentKey = FreezeCardSlot,
                Frame = new RectD(0, 0, canvasW, canvasH),
                Fit = FitMode.Stretch,
            },
        });
    }

    private const string SlateCardSlot = "cinematic:slate";

    /// <summary>What only the recording sees: the cinematic slate card while it is up, and its
    /// clap flash; null when no slate runs.</summary>
    private FrameDecor? RecordingDecor(double now)
    {
        var frame = CinematicSlate.Frame(now);
        switch (frame.Kind)
        {
            case CinematicSlateFrameKind.Flash:
                return new FrameDecor { FlashAlpha = 1 };
            case CinematicSlateFrameKind.Card when frame.Rows is { } rows:
                var card = CinematicCards.Slate(OverlayEnv.Measurer, rows, frame.UpsideDown);
                lock (_stageSlots) _stageSlots.Add(SlateCardSlot);
                OverlayRasterizer.Prepare(new OverlayContent(SlateCardSlot,
                    string.Join("|", rows.Select(r => r.Key + "=" + r.Value)) + (frame.UpsideDown ? "|tail" : ""),
                    OverlayTimings.TextureDensity, () => card));
                return new FrameDecor
                {
                    Overlay = new RenderList
                    {
                        CanvasWidth = CinematicCards.SlateWidth,
                        CanvasHeight = CinematicCards.SlateHeight,
                        Layers = new[]
                        {
                            new RenderLayer
                            {
                                Kind = LayerKind.Overlay,
                                ContentKey = SlateCardSlot,
                                Frame = new RectD(0, 0, CinematicCards.SlateWidth, CinematicCards.SlateHeight),
                                Fit = FitMode.Stretch,
                            },
                        },
                    },
                };
            default:
                return null;
        }
    }

    /// <summary>Rasterizes a source's behind-text (the words drawn behind the subject) at the
    /// source's pixel size and returns its overlay slot, or null when there is nothing to draw.</summary>
    private string? PrepareBehindText(Guid sourceId, CreatorEffectsSpec spec, int width, int height)
    {
        if (!spec.ShowsBehindText || width <= 0 || height <= 0) return null;
        var style = spec.BehindTextStyle;
        // The style is authored against a 1080-line frame; it scales with the source.
        double size = style.Size * height / 1080.0;
        double centreY = Math.Clamp(spec.BehindTextPosition, 0, 1) * height;
        var text = new TextItem(spec.BehindText, style.Font(size), style.Color(),
            new RectD(0, centreY - size * 0.6, width, size * 1.2)) { Align = TextAlign.Center };
        var list = new DrawList(width, height, [text]);
        string slot = $"behindText:{sourceId:N}";
        lock (_stageSlots) _stageSlots.Add(slot);
        OverlayRasterizer.Prepare(new OverlayContent(slot,
            $"{spec.BehindText}|{spec.BehindTextPosition}|{style.Size}|{style.TextColorHex}|{style.Weight}|{width}x{height}",
            1.0, () => list));
        return slot;
    }
}
