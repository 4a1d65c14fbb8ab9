namespace PelvaLia.Core.Cameras.Network;

/// <summary>A network camera connection failure, classified by <see cref="Kind"/>.</summary>
public sealed class NetworkCameraException : Exception
{
    public NetworkCameraErrorKind Kind { get; }

    public NetworkCameraException(NetworkCameraErrorKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    /// <summary>The camera could not be reached, or stopped sending.</summary>
    public static NetworkCameraException Unreachable(string detail) =>
        new(NetworkCameraErrorKind.Unreachable, $"Can't reach the camera: {detail}");

    /// <summary>The camera refused the user name and password.</summary>
    public static NetworkCameraException WrongPassword() =>
        new(NetworkCameraErrorKind.WrongPassword, "The camera refused the user name or password.");

    /// <summary>The camera's video encoding cannot be decoded.</summary>
    public static NetworkCameraException Unsupported(string encoding) =>
        new(NetworkCameraErrorKind.UnsupportedCodec, $"Unsupported video encoding: {encoding}");

    /// <summary>The camera answered with something this client does not accept.</summary>
    public static NetworkCameraException Bad(string detail) =>
        new(NetworkCameraErrorKind.BadResponse, $"Unexpected camera response: {detail}");

    /// <summary>The connection was closed.</summary>
    public static NetworkCameraException Closed() =>
        new(NetworkCameraErrorKind.Closed, "The connection was closed.");
}
