namespace PelvaLia.Core.Streaming;

/// <summary>A parsed RTMP/RTMPS ingest URL, e.g. <c>rtmps://host:443/app/streamKey</c>.</summary>
public sealed record RtmpUrl(bool Tls, string Host, int Port, string App, string TcUrl, string Path)
{
    /// <summary>Parses an <c>rtmp://</c> or <c>rtmps://</c> URL; returns null if it isn't one.</summary>
    public static RtmpUrl? TryParse(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != "rtmp" && uri.Scheme != "rtmps") return null;
        if (string.IsNullOrEmpty(uri.Host)) return null;

        bool tls = uri.Scheme == "rtmps";
        // Without a usable explicit port, fall back to 443 for rtmps and 1935 for rtmp.
        int port = uri.IsDefaultPort || uri.Port <= 0 ? (tls ? 443 : 1935) : uri.Port;
        string rawPath = uri.AbsolutePath.Trim('/');                 // /live/sk_…
        // The query stays attached, so a key passed as ?key= reaches the server.
        string app = rawPath + uri.Query;                           // combined application/stream path (+ "?key=…")
        string tcUrl = $"{uri.Scheme}://{uri.Host}:{port}/{rawPath}{uri.Query}";
        return new RtmpUrl(tls, uri.Host, port, app, tcUrl, "/" + rawPath);
    }
}
