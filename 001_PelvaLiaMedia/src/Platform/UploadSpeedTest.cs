using System.Diagnostics;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Media.Platform;

/// <summary>
/// Measures upload speed by posting a payload sized for about two seconds at the required rate
/// to an upload endpoint, a few times, and keeping the best rate. The endpoint is the one given, else the
/// PELVALIA_SPEEDTEST_URL environment variable; there is no built-in server.
/// </summary>
public sealed class UploadSpeedTest
{
    /// <summary>What the test reports when no endpoint is configured.</summary>
    public const string NoServer = "No speed-test server is set: set PELVALIA_SPEEDTEST_URL to an upload endpoint.";

    private readonly HttpClient _http;
    private readonly Uri? _endpoint;

    public UploadSpeedTest(HttpClient http, Uri? endpoint = null)
    {
        _http = http;
        _endpoint = endpoint ?? (Environment.GetEnvironmentVariable("PELVALIA_SPEEDTEST_URL") is { Length: > 0 } url
            ? new Uri(url) : null);
    }

    /// <summary>The best of <paramref name="runs"/> uploads, in kbps, and whether it carries
    /// <paramref name="requiredKbps"/>; 0 and false when no upload finished within the timeout. Throws
    /// <see cref="InvalidOperationException"/> with <see cref="NoServer"/> when no endpoint is set.</summary>
    public async Task<SpeedTestResult> RunAsync(int requiredKbps, TimeSpan timeout, int runs, CancellationToken ct)
    {
        var endpoint = _endpoint ?? throw new InvalidOperationException(NoServer);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        // Two seconds at the required rate, between 1 MB and 25 MB.
        var size = (int)Math.Clamp(requiredKbps * 1000L / 8 * 2, 1_000_000, 25_000_000);
        var payload = new byte[size];
        Random.Shared.NextBytes(payload);
        int best = 0;
        for (int i = 0; i < Math.Max(1, runs); i++)
        {
            try
            {
                var clock = Stopwatch.StartNew();
                using var content = new ByteArrayContent(payload);
                using var response = await _http.PostAsync(endpoint, content, limit.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var seconds = Math.Max(0.001, clock.Elapsed.TotalSeconds);
                best = Math.Max(best, (int)(payload.Length * 8 / 1000.0 / seconds));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            catch (HttpRequestException) { }
        }
        return new SpeedTestResult(best, best >= requiredKbps);
    }
}
