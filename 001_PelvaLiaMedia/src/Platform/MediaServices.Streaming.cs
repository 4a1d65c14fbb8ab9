using PelvaLia.Core.Streaming.RtspOutput;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Encode;
using PelvaLia.Media.Rtmp;
using StudioModel = PelvaLia.Core.State.Studio;

namespace PelvaLia.Media.Platform;

/// <summary>
/// The MediaServices partial owning the RTSP programme output: the service, the compositor sink that feeds it,
/// its program audio tap, and re-applying its settings when they change.
/// </summary>
public sealed partial class MediaServices
{
    public RtspOutputService RtspOutput { get; private set; }

    void BuildRtspOutput(StudioModel studio)
    {
        RtspOutput = Try("RTSP output", () => Own(new RtspOutputService(new FfmpegStreamEncoderFactory())));
        if (RtspOutput is not { } rtsp) return;
        var compositor = Compositor;
        if (compositor is not null)
            compositor.AddSink(new RtspProgramSink(compositor, rtsp), ProgramTarget.Landscape);
        Audio?.Mixer.AddTap(new ProgramTapAdapter(rtsp.SubmitAudio));
        // Applied now, then again after every engine-settings change.
        ApplyRtspOutput(studio);
        studio.EngineSettingsChanged += _ => ApplyRtspOutput(studio);
    }

    /// <summary>Feeds the landscape programme to the RTSP output, scaled to its target height, while it wants frames.</summary>
    sealed class RtspProgramSink : IProgramFrameSink
    {
        readonly ProgramCompositor _compositor;
        readonly RtspOutputService _rtsp;

        public RtspProgramSink(ProgramCompositor compositor, RtspOutputService rtsp)
        {
            _compositor = compositor;
            _rtsp = rtsp;
        }

        public void OnProgramFrame(ProgramFrame frame)
        {
            // While the output wants no frames, no handle is made.
            if (!_rtsp.WantsFrames) return;
            IMediaFrame media = new ProgramFrameHandle(frame, _compositor);
            var (width, height) = RtspOutputAddresses.OutputSize(frame.Width, frame.Height, _rtsp.TargetHeight);
            // A non-positive width means there is no usable output size, so the frame is skipped.
            if (width <= 0) return;
            // The frame is wrapped for scaling only when its size differs from the target.
            if (width != frame.Width || height != frame.Height)
                media = new ScaledMediaFrame(media, width, height);
            _rtsp.SubmitVideo(media, frame.Timestamp);
        }
    }
}
