namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// The Command Deck screen variants, keyed by orientation and idiom.
/// </summary>
public enum CommandDeckVariantKey
{
    /// <summary>
    /// There is one member for each idiom and orientation pair: two idioms by two orientations.
    /// </summary>
    PhonePortrait,
    PhoneLandscape,
    TabletPortrait,
    TabletLandscape,
}
