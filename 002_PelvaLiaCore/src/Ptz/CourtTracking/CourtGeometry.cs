using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>
/// An axis-aligned box: in pixels while a frame is being cut up, in normalised 0…1 frame
/// coordinates once it reaches the tracker.
/// </summary>
public readonly record struct CourtRect(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;

    /// <summary>The box's middle.</summary>
    public CourtPoint Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>The smallest whole-pixel box that holds this one.</summary>
    public CourtRect Integral()
    {
        var minX = Math.Floor(MinX);
        var minY = Math.Floor(MinY);
        return new CourtRect(minX, minY, Math.Ceiling(MaxX) - minX, Math.Ceiling(MaxY) - minY);
    }

    /// <summary>The overlap of the two boxes, or null when they do not meet at all.</summary>
    public CourtRect? Intersection(CourtRect other)
    {
        var minX = Math.Max(MinX, other.MinX);
        var minY = Math.Max(MinY, other.MinY);
        var maxX = Math.Min(MaxX, other.MaxX);
        var maxY = Math.Min(MaxY, other.MaxY);
        return maxX < minX || maxY < minY ? null : new CourtRect(minX, minY, maxX - minX, maxY - minY);
    }
}

/// <summary>What the detector found.</summary>
public enum CourtDetectionKind { Person, Ball }

/// <summary>One detection, in normalised coordinates of the original frame.</summary>
public sealed record CourtDetection(CourtDetectionKind Kind, CourtRect Rect, float Score)
{
    /// <summary>The middle of the box, where the tracker places the detection.</summary>
    public CourtPoint Center => Rect.Center;
}

/// <summary>What the tracker is following.</summary>
public enum PlayState
{
    /// <summary>Nothing found yet, or the play was lost: the camera holds still.</summary>
    Searching,
    /// <summary>Following the ball.</summary>
    Ball,
    /// <summary>Following the players' spread.</summary>
    Players,
}

/// <summary>Where the play is: its state, the point to centre, its width as a share of the frame, and the ball when it is seen.</summary>
public sealed record PlayEstimate(PlayState State, CourtPoint Target, double Span, CourtPoint? Ball);

/// <summary>The pan, tilt and zoom rates for the camera, each -1…1; all zero holds still.</summary>
public readonly record struct CourtDriveOutput(float Pan, float Tilt, float Zoom)
{
    /// <summary>Every rate is zero.</summary>
    public bool IsStopped => Pan == 0 && Tilt == 0 && Zoom == 0;
}

/// <summary>Finds people and the ball in a frame, optionally only inside a crop.</summary>
public interface ICourtDetector
{
    CourtDetectionResult Detect(BgraFrame frame, CourtRect? crop, float ballConfidence, float personConfidence);
}

/// <summary>Runs the detection network on one prepared input and hands back its raw anchors.</summary>
public interface ICourtModelRunner
{
    ReadOnlyMemory<float> Run(float[] input);
}

/// <summary>Drives one camera's motors for the tracker.</summary>
public interface ICourtPtzActuator
{
    void SetPanTilt(float pan, float tilt);
    void SetZoom(float speed);
    void Stop();
}

/// <summary>What the camera's lens reports, when it reports anything.</summary>
public interface IPtzZoomInfo
{
    double? ZoomRatio { get; }
    double? FieldOfViewDegrees { get; }
}

/// <summary>The studio side of court tracking: a camera's controls, frames and lens.</summary>
public interface ICourtTrackingHost
{
    bool HasPtzControls(Guid id);
    ICourtPtzActuator Actuator(Guid id);
    IPtzZoomInfo ZoomInfo(Guid id);
    IObsbotTrackingControl? Obsbot(Guid id);
    CourtFrame? Frame(Guid id);
    /// <summary>The time between frames when the source does not say, or null when unknown.</summary>
    double? FallbackFrameInterval();
}
