namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The families of PTZ camera the views drive.
/// </summary>
public enum PtzBrand
{
    Panasonic,
    Canon,
    BirdDog,
    JalriLia,
    Sony,
    Telycam,
    Jvc,
    Vaddio,
    Zowietek,
    Mevo,
}

/// <summary>
/// Converts each brand to and from its settings-file string and display name, and guesses a brand
/// from a discovered source's name.
/// </summary>
public static class PtzBrandInfo
{
    /// <summary>The raw value the settings file uses for this brand.</summary>
    public static string RawValue(this PtzBrand b) => b switch
    {
        PtzBrand.Panasonic => "panasonic",
        PtzBrand.Canon => "canon",
        PtzBrand.BirdDog => "birddog",
        PtzBrand.JalriLia => "jalrilia",
        PtzBrand.Sony => "sony",
        PtzBrand.Telycam => "telycam",
        PtzBrand.Jvc => "jvc",
        PtzBrand.Vaddio => "vaddio",
        PtzBrand.Zowietek => "zowietek",
        _ => "mevo",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Sony" or an unknown string gives null. Every
    /// string RawValue returns maps back to its brand.
    /// </summary>
    public static PtzBrand? FromRawValue(string raw) => raw switch
    {
        "panasonic" => PtzBrand.Panasonic,
        "canon" => PtzBrand.Canon,
        "birddog" => PtzBrand.BirdDog,
        "jalrilia" => PtzBrand.JalriLia,
        "sony" => PtzBrand.Sony,
        "telycam" => PtzBrand.Telycam,
        "jvc" => PtzBrand.Jvc,
        "vaddio" => PtzBrand.Vaddio,
        "zowietek" => PtzBrand.Zowietek,
        "mevo" => PtzBrand.Mevo,
        _ => null,
    };

    /// <summary>
    /// The default arm gives "Mevo" for Mevo and for any value outside the enum, as RawValue does.
    /// </summary>
    public static string DisplayName(this PtzBrand b) => b switch
    {
        PtzBrand.Panasonic => "Panasonic",
        PtzBrand.Canon => "Canon",
        PtzBrand.BirdDog => "BirdDog",
        PtzBrand.JalriLia => "JalriLia",
        PtzBrand.Sony => "Sony",
        PtzBrand.Telycam => "Telycam",
        PtzBrand.Jvc => "JVC",
        PtzBrand.Vaddio => "Vaddio",
        PtzBrand.Zowietek => "Zowietek",
        _ => "Mevo",
    };

    /// <summary>True for brands whose cameras take a login; only the Mevo has none.</summary>
    public static bool UsesCameraLogin(this PtzBrand b) => b != PtzBrand.Mevo;

    /// <summary>
    /// The PTZ brand a discovered source most likely belongs to; null when nothing identifies one.
    /// </summary>
    public static PtzBrand? Detect(string sourceName)
    {
        // The Mevo is checked first and by name alone, case-insensitively, so a name containing
        // "mevo" never reaches the manufacturer lookup.
        if (sourceName.Contains("mevo", StringComparison.OrdinalIgnoreCase))
        {
            return PtzBrand.Mevo;
        }

        // These labels must match the manufacturer strings ViscaManufacturerPorts reports,
        // character for character. HuddleCamHD counts as JalriLia, and an unmatched name or
        // unlisted maker gives null.
        return ViscaManufacturerPorts.MatchFor(sourceName)?.Manufacturer switch
        {
            "Panasonic" => PtzBrand.Panasonic,
            "Canon" => PtzBrand.Canon,
            "BirdDog" => PtzBrand.BirdDog,
            "JalriLia" or "HuddleCamHD" => PtzBrand.JalriLia,
            "Sony" => PtzBrand.Sony,
            "Telycam" => PtzBrand.Telycam,
            "JVC" => PtzBrand.Jvc,
            "Vaddio" => PtzBrand.Vaddio,
            "Zowietek" => PtzBrand.Zowietek,
            _ => null,
        };
    }
}
