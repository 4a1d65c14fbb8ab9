using PelvaLia.Core.Recording;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Encode;

namespace PelvaLia.Media.Recording;

/// <summary>
/// Forwards program compositor frames to the recording service for one output kind
/// (program, vertical or clean).
/// </summary>
public sealed class ProgramRecordingSink : IProgramFrameSink
{
    /// <summary>
    /// Kind selects both the compositor target and which recording submit method receives each
    /// frame.
    /// </summary>
    public enum Kind { Program, Vertical, Clean }

    private readonly ProgramCompositor _compositor;
    private readonly RecordingService _recording;
    private readonly Kind _kind;

    public ProgramRecordingSink(ProgramCompositor compositor, RecordingService recording, Kind kind = Kind.Program)
    { _compositor = compositor; _recording = recording; _kind = kind; }

    /// <summary>The compositor target a new <see cref="RecordingSession"/> should request frames in.</summary>
    public ProgramTarget Target(ProgramRecordingResolutionKind r) => _kind switch
    {
        Kind.Clean => ProgramTarget.Clean,
        Kind.Vertical => ProgramTarget.Portrait,
        _ => r == ProgramRecordingResolutionKind.FourK ? ProgramTarget.FourK : ProgramTarget.Landscape,
    };

    public void OnProgramFrame(ProgramFrame frame)
    {
        // Each frame is wrapped with the compositor in a new handle, and the recording service
        // receives the handle rather than the raw frame.
        var handle = new ProgramFrameHandle(frame, _compositor);
        switch (_kind)
        {
            case Kind.Clean: _recording.SubmitCleanFrame(handle, frame.Timestamp); break;
            case Kind.Vertical: _recording.SubmitVerticalFrame(handle, frame.Timestamp); break;
            // Kind.Program lands here, as does any value outside the three named kinds.
            default: _recording.SubmitProgramFrame(handle, frame.Timestamp); break;
        }
    }
}

/// <summary>Fans a compositor frame out to the broadcast encoder for one RTMP destination.</summary>
public sealed class BroadcastProgramSink : IProgramFrameSink
{
    private readonly ProgramCompositor _compositor;
    private readonly PelvaLia.Core.Streaming.BroadcastService _broadcast;
    private readonly PelvaLia.Core.Models.ProgrammeTarget _target;

    public BroadcastProgramSink(ProgramCompositor compositor, PelvaLia.Core.Streaming.BroadcastService broadcast,
        PelvaLia.Core.Models.ProgrammeTarget target)
    { _compositor = compositor; _broadcast = broadcast; _target = target; }

    /// <summary>
    /// One sink exists per destination; the target tells the broadcast service which encoder gets
    /// the frame.
    /// </summary>
    public void OnProgramFrame(ProgramFrame frame) => _broadcast.SubmitVideo(
        new ProgramFrameHandle(frame, _compositor), frame.Timestamp, _target);
}
