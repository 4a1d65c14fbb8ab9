using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Producers;

/// <summary>The guest server answered with a refusal.</summary>
public sealed class ProducerRefusedException(int status, string message, bool isStudioNumber) : Exception(message)
{
    public int Status { get; } = status;
    /// <summary>The number entered belongs to a studio, not a producer.</summary>
    public bool IsStudioNumber { get; } = isStudioNumber;
}

/// <summary>The guest server could not be reached, did not answer in time, or answered with
/// something unreadable.</summary>
public sealed class ProducerNetworkException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The remote producer side's HTTP client of the guest server: JSON in, JSON out, with an
/// optional bearer. The base URL and timeout are read per request, and the last round trip is
/// kept so pollers never ask faster than the server can answer.
/// </summary>
public sealed class ProducerBroker(HttpClient http, Func<string> baseUrl, Func<double> timeoutSeconds)
{
    /// <summary>Seconds the last answered request took; 0 before any.</summary>
    public double LastRoundTripSeconds { get; private set; }

    /// <summary>Posts <paramref name="body"/> and returns the status with the JSON answer (empty
    /// when the answer is not an object). Throws <see cref="ProducerNetworkException"/> when no
    /// answer came.</summary>
    public async Task<(int Status, JsonObject Body)> PostAsync(string path, JsonObject body, string? bearer = null,
        CancellationToken ct = default)
    {
        if (!Uri.TryCreate(baseUrl().TrimEnd('/') + path, UriKind.Absolute, out var uri))
            throw new ProducerNetworkException(L10n.Get("The guest server address is not a valid URL."));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds())));
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(bearer))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var started = Stopwatch.GetTimestamp();
        try
        {
            using var response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            LastRoundTripSeconds = Stopwatch.GetElapsedTime(started).TotalSeconds;
            return ((int)response.StatusCode, Jn.Parse(bytes) ?? new JsonObject());
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new ProducerNetworkException(L10n.Get("The guest server did not answer in time."), e);
        }
        catch (HttpRequestException e)
        {
            throw new ProducerNetworkException(L10n.Get("Could not reach the guest server: %@", e.Message), e);
        }
    }

    /// <summary>The answer of a successful request; otherwise a <see cref="ProducerRefusedException"/>
    /// carrying the server's <c>error</c>.</summary>
    public static JsonObject Check(int status, JsonObject body)
    {
        if (status is >= 200 and < 300) return body;
        throw new ProducerRefusedException(status, body.Str("error") ?? $"HTTP {status}",
            body.Bool("studioNumber"));
    }

    /// <summary>Whether trying again later may help: no answer, a timeout, a rate limit or a server error.</summary>
    public static bool IsRetryable(Exception e) => e switch
    {
        ProducerNetworkException => true,
        ProducerRefusedException r => r.Status is 408 or 429 or >= 500,
        _ => false,
    };
}
