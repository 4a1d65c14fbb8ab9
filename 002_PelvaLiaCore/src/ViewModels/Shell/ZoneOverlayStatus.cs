namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>Zone-overlay status: Empty = no detection, Motion = motion only,
/// Person = person detected, Face = face detected.</summary>
public enum ZoneOverlayStatus
{
    /// <summary>
    /// Empty is value 0, so an unset status means no detection.
    /// </summary>
    Empty,
    Motion,
    Person,
    Face
}
