namespace PelvaLia.Core.Ptz;

// A media profile as an ONVIF camera lists it; HasPtz marks profiles that
// carry a PTZ configuration.
public sealed record OnvifProfile(
    string Token, string Name, string Encoding,
    int Width, int Height, bool HasPtz);

public sealed record OnvifPreset(string Token, string Name);

public sealed record OnvifServices(string? MediaUrl, string? PtzUrl);

/// <summary>
/// It derives from InvalidOperationException, so handlers for that type also catch a refused login.
/// </summary>
public sealed class OnvifAuthException : InvalidOperationException
{
    public OnvifAuthException() : base("The camera refused the user name or password.") { }
}
