/*
 * Sends GET and POST requests to one camera over a single HttpClient and hands back the numeric
 * status and the full body bytes without interpreting either. The constructor builds a fixed
 * origin (scheme, host, optional port) and, unless a handler is injected, a handler carrying the
 * camera credentials. Every request path is joined onto that origin, and every response is read
 * completely before being returned.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// An HTTP client for one camera. Each call returns the raw status code and body bytes, for
/// the caller to decode (commonly with <see cref="CameraText.Decode"/>). The status code lets
/// a client treat a non-2xx answer as a rejected command rather than a proof the camera
/// ignored it.
/// </summary>
public sealed class CameraHttpClient : ICameraHttpClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _origin;

    public CameraHttpClient(string host, int? port, CameraCredentials credentials,
                            TimeSpan timeout, bool useHttps = false,
                            HttpMessageHandler? handler = null)
    {
        var scheme = useHttps ? "https://" : "http://";
        // An IPv6 literal must be bracketed in a URI authority.
        var authorityHost = host.Contains(':') && !host.StartsWith('[') ? $"[{host}]" : host;
        _origin = $"{scheme}{authorityHost}{(port is { } p ? $":{p}" : "")}";

        // An injected handler is used as given, so the credentials and certificate settings below
        // are never applied to it.
        if (handler is null)
        {
            var socketsHandler = new SocketsHttpHandler
            {
                UseCookies = false,
                PreAuthenticate = false,
                AllowAutoRedirect = true,
                // Cameras ship self-signed certificates.
                SslOptions = { RemoteCertificateValidationCallback = static (_, _, _, _) => true },
            };

            // Credentials are attached only when the user or the password is non-empty; null or
            // blank credentials send requests with no authentication.
            if (credentials is not null && (credentials.User.Length > 0 || credentials.Password.Length > 0))
                socketsHandler.Credentials = new NetworkCredential(credentials.User, credentials.Password);

            handler = socketsHandler;
        }

        // disposeHandler is true, so disposing this client also disposes the handler, including
        // one the caller passed in.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
    }

    /// <summary>The absolute URL for a request path.</summary>
    public Uri UriFor(string pathAndQuery)
        => new(_origin + (pathAndQuery.StartsWith('/') ? pathAndQuery : "/" + pathAndQuery), UriKind.Absolute);

    public async Task<CameraHttpResponse> GetAsync(string pathAndQuery, CancellationToken ct = default)
    {
        // The request is disposed once SendAsync has fully read the response.
        using var request = new HttpRequestMessage(HttpMethod.Get, UriFor(pathAndQuery));
        return await SendAsync(request, ct).ConfigureAwait(false);
    }

    public async Task<CameraHttpResponse> PostAsync(string pathAndQuery, byte[]? body,
                                                    string? contentType,
                                                    CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, UriFor(pathAndQuery));
        // A null body sends a POST with no content and no Content-Type header.
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            if (contentType is not null)
                // Deliberately unvalidated: some cameras want a media type that the
                // header parser refuses.
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        return await SendAsync(request, ct).ConfigureAwait(false);
    }

    private async Task<CameraHttpResponse> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Nothing here checks the status, so a non-2xx answer returns normally with its code
        // rather than throwing.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The whole body is buffered before the response is disposed, so the returned bytes
        // outlive the connection.
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return new CameraHttpResponse((int)response.StatusCode, body);
    }

    public void Dispose() => _http.Dispose();
}
