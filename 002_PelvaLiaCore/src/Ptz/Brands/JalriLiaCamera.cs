using System.Threading;
using System.Threading.Tasks;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// One JalriLia camera: the client to send its CGI calls through. Holds no controls of its own.
/// </summary>
public sealed class JalriLiaCamera(ICameraHttpClient client) {
    /// <summary>
    /// True only when the client reports success; the body is ignored.
    /// </summary>
    public async Task<bool> SendAsync(string path, CancellationToken ct = default)
        => (await client.GetAsync(path, ct).ConfigureAwait(false)).IsSuccess;
}
