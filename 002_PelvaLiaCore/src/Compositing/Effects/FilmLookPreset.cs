/*
 * Names the eight film-look presets available to the effects.
 */
namespace PelvaLia.Core.Compositing.Effects;

public enum FilmLookPreset
{
    TealOrange,
    PrintFilm,
    BleachBypass,
    FadedPastel,
    CrossProcess,
    SilverBW,
    WarmVintage,
    CoolThriller,
}
