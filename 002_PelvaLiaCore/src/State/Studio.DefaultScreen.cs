using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.State;

public partial class Studio
{
    /// <summary>The default screen's video player id, one for the process.</summary>
    private static readonly Guid DefaultScreenVideoId = new("5b8e2f3c-0d7a-4c61-9a0e-2f6d1c4b7e90");
    private bool _defaultScreenVideoPlaying;

    /// <summary>
    /// The default screen's picture: the configured image or video fit to the canvas, letterboxed in
    /// black; no layers (black) while none is set or its file is missing. A video plays muted or not
    /// and loops or not as its settings say.
    /// </summary>
    private IReadOnlyList<RenderLayer> DefaultScreenPicture(ProgrammeTarget target)
    {
        var path = Settings.DefaultScreenMediaPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return [];
        string key;
        if (Settings.DefaultScreenMediaType == DefaultScreenMediaType.Video)
        {
            VideoOverlays.EnsurePlaying(new VideoPlayerSpec(DefaultScreenVideoId, path,
                Settings.DefaultScreenVideoLoop ? VideoLoopMode.Infinite : VideoLoopMode.Once, LoopCrossfade: 0,
                PlayAudio: !Settings.DefaultScreenVideoMuted, Volume: 1, LowCut: false, LowCutHz: 0, HighCut: false,
                HighCutHz: 0, Compressor: false, DeEsser: false, NoiseGate: false, NoiseGateDb: 0));
            _defaultScreenVideoPlaying = true;
            key = IVideoOverlayHost.Key(DefaultScreenVideoId);
        }
        else if (Settings.DefaultScreenMediaType == DefaultScreenMediaType.Image)
            key = OverlayKeys.Image(path, 0);
        else return [];
        var size = target.CanvasSize();
        return [new RenderLayer
        {
            Kind = LayerKind.Overlay, ContentKey = key,
            Frame = new RectD(0, 0, size.Width, size.Height),
            Fit = FitMode.Fit, Letterbox = LetterboxStyle.Black,
        }];
    }

    /// <summary>Stops the default screen's video once the program has left the default screen.</summary>
    private void StopDefaultScreenVideo()
    {
        if (!_defaultScreenVideoPlaying) return;
        _defaultScreenVideoPlaying = false;
        VideoOverlays.Stop(DefaultScreenVideoId);
    }
}
