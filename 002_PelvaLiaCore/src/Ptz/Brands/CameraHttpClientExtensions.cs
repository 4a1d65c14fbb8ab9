/*
 * Convenience overloads that UTF-8 encode a string body and forward it to
 * ICameraHttpClient.PostAsync, with PostJsonAsync fixing the content type to application/json.
 */
using System.Text;

namespace PelvaLia.Core.Ptz.Brands;

public static class CameraHttpClientExtensions
{
    public static Task<CameraHttpResponse> PostTextAsync(this ICameraHttpClient c, string path, string text,
        string contentType = "text/plain", CancellationToken ct = default)
        => c.PostAsync(path, Encoding.UTF8.GetBytes(text), contentType, ct);

    public static Task<CameraHttpResponse> PostJsonAsync(this ICameraHttpClient c, string path, string json,
        CancellationToken ct = default)
        => c.PostAsync(path, Encoding.UTF8.GetBytes(json), "application/json", ct);
}
