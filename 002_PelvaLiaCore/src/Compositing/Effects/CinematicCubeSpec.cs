using System;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Describes a cinematic color effect whose SLIDERS may move, but whose
/// tonal TOPOLOGY may not. The lattice is built once and cached per this
/// record; the per-frame path only ever interpolates it.
///
/// That split is the whole design. The math pass costs a few million
/// transcendentals — milliseconds in software, worth seconds of frame time on
/// a large layer in a web preview with no hardware assist. Paying that once
/// per distinct settings hash, and amortizing it over every frame that shares
/// the hash, is what keeps load cost flat as either the effect count or the
/// panel width grows.
///
/// Quantize so unrelated gestures collapse onto one hash: snapping an amount
/// to whole percent means a drag that passes 25.0003 and 24.9998 does not
/// count as a change.
/// </summary>
public abstract record CinematicCubeSpec
{
    /// <summary>
    /// The resolution the panel uses everywhere.
    ///
    /// The panel previews at this resolution, so from here the preview is the
    /// effect — there is no full-quality pass the preview is approximating.
    /// </summary>
    public const int Size = 32;

    /// <summary>Effect-local lattice. The caller composites it over identity.</summary>
    public abstract ColorCube Build();

    /// <summary>
    /// Records compare by value, so with whole-number fields two specs built from the same
    /// quantized slider values are equal and hash alike. That is what lets one cached lattice serve
    /// both.
    /// </summary>
    public sealed record Film(FilmLookPreset Preset, int IntensityPercent) : CinematicCubeSpec
    {
        public override ColorCube Build()
        {
            var look = ColorCube.Generate(Size, (r, g, b) => CinematicMath.Film(Preset, r, g, b));
            // Dividing by 100.0 keeps this in floating point. An intensity of 50 mixes the look
            // half and half with identity.
            return look.MixedWithIdentity(IntensityPercent / 100.0);
        }
    }

    public sealed record Split(
        int ShadowHue, int HighlightHue,
        int Balance, int Amount) : CinematicCubeSpec
    {
        public override ColorCube Build()
        {
            // Hues arrive as whole percent of the hue circle, so 25 becomes 0.25.
            var s = CinematicMath.HsvToRgb(ShadowHue / 100.0, 1, 1);
            var h = CinematicMath.HsvToRgb(HighlightHue / 100.0, 1, 1);
            return ColorCube.Generate(Size, (r, g, b) =>
                CinematicMath.SplitTone(r, g, b, s, h, Balance / 100.0, Amount / 100.0));
        }
    }

    public sealed record DayForNight(int AmountPercent) : CinematicCubeSpec
    {
        public override ColorCube Build()
            => ColorCube.Generate(Size, (r, g, b) =>
                CinematicMath.DayForNight(r, g, b, AmountPercent / 100.0));
    }

    public sealed record Selective(int Hue, int Range, int Softness) : CinematicCubeSpec
    {
        /// <summary>
        /// Range is halved after scaling, so a Range of 40 reaches the math as 0.2.
        /// </summary>
        public override ColorCube Build()
            => ColorCube.Generate(Size, (r, g, b) =>
                CinematicMath.Selective(r, g, b,
                    Hue / 100.0, Range / 100.0 * 0.5, Softness / 100.0));
    }

    /// <summary>Whole percent. See the class remark for why whole-number.</summary>
    public static int Q(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 100, MidpointRounding.AwayFromZero);
}
