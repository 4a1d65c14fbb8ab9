namespace PelvaLia.Core.Cameras.Network;

/// <summary>Reads the parts of a camera address (<c>rtsp://host:port/path</c>).</summary>
public static class NetworkCameraUrl
{
    /// <summary>The RTSP port used when the address names none.</summary>
    public const int DefaultRtspPort = 554;

    /// <summary>
    /// The host (IPv6 brackets removed) and port of <paramref name="url"/>, or null when it is not
    /// an absolute address with a host.
    /// </summary>
    public static (string Host, int Port)? HostAndPort(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return null;
        // rtsp is not a scheme Uri knows, so an address without a port reports -1.
        var port = uri.Port > 0 ? uri.Port : DefaultRtspPort;
        return (uri.Host.Trim('[', ']'), port);
    }

    /// <summary>
    /// Whether a typed camera is ready to save: a name, and an <c>rtsp://</c> or <c>rtsps://</c>
    /// address with a host.
    /// </summary>
    public static bool ManualValid(string address, string name)
    {
        if (name.Trim().Length == 0) return false;
        var url = address.Trim();
        if (!url.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase)) return false;
        return HostAndPort(url) is { Host.Length: > 0, Port: > 0 and <= 65535 };
    }

    /// <summary>
    /// Splits <c>user:password@</c> off an address. The user and password are unescaped, and
    /// null when the address carries none.
    /// </summary>
    public static (string Url, string? User, string? Password) SplitCredentials(string address)
    {
        var url = address.Trim();
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0) return (url, null, null);
        var start = scheme + 3;
        // The user info ends at the last '@' before the path, so a password may hold an '@'.
        var pathStart = url.IndexOf('/', start);
        var authority = pathStart < 0 ? url[start..] : url[start..pathStart];
        var at = authority.LastIndexOf('@');
        if (at < 0) return (url, null, null);
        var userInfo = authority[..at];
        var colon = userInfo.IndexOf(':');
        var user = Uri.UnescapeDataString(colon < 0 ? userInfo : userInfo[..colon]);
        var password = colon < 0 ? null : Uri.UnescapeDataString(userInfo[(colon + 1)..]);
        return (url[..start] + url[(start + at + 1)..], user, password);
    }
}
