using System.Diagnostics;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Media.Platform;

/// <summary>
/// Measures upload speed by posting a payload sized for about two seconds at the required rate
/// to an upload endpoint, a few times, and keeping the best rate. The endpoint is the
/// PELVALIA_SPEEDTEST_URL environment variable when set.
/// </summary>
public sealed class UploadSpeedTest
{
    /// <summary>A public endpoint that accepts and discards uploads.</summary>
    public const string DefaultEndpoint = "https://speed.cloudflare.com/__up";

    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    public UploadSpeedTest(HttpClient http, Uri? endpoint = null)
    {
        _http = http;
        _endpoint = endpoint ?? new Uri(Environment.GetEnvironmentVariable("PELVALIA_SPEEDTEST_URL") is { Length: > 0 } url
            ? url : DefaultEndpoint);
    }

    /// <summary>The best of <paramref name="runs"/> uploads, in kbps, and whether it carries
    /// <paramref name="requiredKbps"/>; 0 and false when no upload finished within the timeout.</summary>
    public async Task<SpeedTestResult> RunAsync(int requiredKbps, TimeSpan timeout, int runs, CancellationToken ct)
    {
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
                using var response = await _http.PostAsync(_endpoint, content, limit.Token).ConfigureAwait(false);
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
