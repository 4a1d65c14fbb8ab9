namespace PelvaLia.Core.State;

using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Settings;

/// <summary>
/// The source effects: the controller that makes and draws them, the pack
/// gating behind their unlocks, and the face rectangle the punch-in reads.
/// </summary>
public partial class Studio
{
    /// <summary>The one place an effect is made and drawn. Created on use.</summary>
    public SourceEffectsController Effects => _effects ??= new SourceEffectsController(
        () => Settings,
        // Each pack opens behind its own module: creator effects and
        // cinematic motion.
        pack => pack == "creators" ? ModuleUnlocked("creatorEffects")
            : pack == "movie" && ModuleUnlocked("cinematicMotion"))
    {
        // The text effect reads the behind-text image this prepares.
        BehindTextPreparer = PrepareBehindText
    };

    /// <summary>Finds a source's face rectangle in output pixels, origin at the
    /// top left, or <c>null</c> when there is no reading.</summary>
    public System.Func<System.Guid, RectD?>? EffectsFaceFinder { get; set; }

    /// <summary>The face rectangle in the output, bottom left origin, or
    /// <c>null</c> when the source has no reading.</summary>
    public RectD? FaceBottomLeft(System.Guid sourceId)
    {
        // A missing finder and a finder that answers null both give null here, so callers need
        // only one check.
        if (EffectsFaceFinder?.Invoke(sourceId) is not { } face) return null;
        // The finder reports a top-left origin; flipping here means callers never see a top-left
        // rectangle.
        return PunchInMath.ToBottomLeft(face);
    }

}
