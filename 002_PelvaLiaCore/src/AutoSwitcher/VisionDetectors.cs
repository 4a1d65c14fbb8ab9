using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>The pose signals the camera automation reads from a detected face.</summary>
public readonly record struct FaceObservation(RectD Box, double Yaw = 0, double Roll = 0);

/// <summary>
/// The optional members have default bodies, so a backend that lacks a model or capability compiles
/// without them and answers "nothing" or "cannot say".
/// </summary>
public interface IVisionAnalyzer
{
    /// <summary>Person boxes for subject framing, largest first.</summary>
    IReadOnlyList<RectD> DetectPersons(BgraFrame frame);

    /// <summary>Faces for the on-camera view, largest first.</summary>
    IReadOnlyList<FaceObservation> DetectFaces(BgraFrame frame);

    /// <summary>
    /// Animal boxes. Feature 71 — <see cref="TargetKind.Pet"/> keeps a cat in frame much
    /// as a person is. Optional because the vision backend may be built without the model:
    /// the pet falls back to a subject that moves against its background, which is what it
    /// is reacting to in the first place (a cat, unlike a person, does not smile for us).
    /// </summary>
    IReadOnlyList<RectD> DetectAnimals(BgraFrame frame)
    {
        // Empty rather than null, so callers can always enumerate the result.
        return Array.Empty<RectD>();
    }

    /// <summary>
    /// Camera delta since <paramref name="previous"/>, as the nine values of a 3×3
    /// homography on frame one's own scale (Feature 69).
    ///
    /// Optional because only some backends can answer this, and no transform is not a result
    /// but an absence.
    /// </summary>
    double[]? EstimateHomography(BgraFrame previous, BgraFrame current)
    {
        // Null here sends VisionFrameRegistration on to EstimateTranslation.
        return null;
    }

    /// <summary>
    /// Where the camera *went* since <paramref name="previous"/>, as fractions of the frame —
    /// which is what the controller is calibrated in.
    ///
    /// Pans only.
    ///
    /// It cannot always be derived from the homography above: some feeds bake the offset
    /// into the rotation and leave the translation column zero.
    ///
    /// Returning null means "cannot say" and stays distinct from a confident zero. The sign is
    /// the image's, the same as the tracker it corrects; the magnitude undercounts when the
    /// scene moves with the camera.
    /// </summary>
    double? EstimateTranslation(BgraFrame previous, BgraFrame current)
    {
        // The default is null, not 0, so a backend without this estimate is never read as a camera
        // that held still.
        return null;
    }
}

/// <summary>
/// <see cref="IFrameRegistration"/> over the vision analyzer — the <c>--misalignment</c> probe.
///
/// This measure is deliberately independent of the motion detection and cut-back — those
/// consume this output, and a circular measure could never catch drift in them.
/// </summary>
public sealed class VisionFrameRegistration : IFrameRegistration
{
    private readonly IVisionAnalyzer _vision;

    public VisionFrameRegistration(IVisionAnalyzer vision)
    {
        _vision = vision;
    }

    public Task<double?> TranslationMagnitudeAsync(
        BgraFrame previous,
        BgraFrame current,
        CancellationToken ct = default
    )
    {
        // The homography first: it is what the tracker treats as the camera's own motion,
        // and agreeing with it is the point. Its translation column is zero on some cameras
        // yet not others — the same feed may have the pan baked into the rotation — so a
        // measure that trusted that column alone would answer identity on those cameras and
        // a real offset on the rest.
        if (_vision.EstimateHomography(previous, current) is { } matrix)
        {
            // The corner travel is nullable. When it is null, the homography gives no answer and
            // the translation estimate is asked instead.
            if (FrameRegistrationMath.MaximumCornerTravel(matrix, current.Width, current.Height) is { } travel)
            {
                return Task.FromResult<double?>(travel);
            }
        }

        // This may itself be null, and that "cannot say" is passed through unchanged rather than
        // turned into zero.
        return Task.FromResult(_vision.EstimateTranslation(previous, current));
    }
}
