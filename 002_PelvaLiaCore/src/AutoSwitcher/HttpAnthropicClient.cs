using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// POSTs to the Anthropic Messages API with a raw <see cref="HttpClient"/>.
/// One <c>HttpClient</c> is reused across calls; the per-request timeout is a linked
/// <c>CancelAfter</c> cancel source around one <c>SendAsync</c>.
///
/// <para>Non-2xx status: <c>CreateMessageAsync</c> throws <c>HttpRequestException</c> with
/// the API's <c>error.message</c> from the response body when there is one, else the
/// status code and a prefix of the body.</para>
/// </summary>
public sealed class HttpAnthropicClient : IAnthropicClient
{
    public const string Endpoint = "https://api.anthropic.com/v1/messages";
    public const string Version = "2023-06-01";

    private readonly HttpClient _http;

    public HttpAnthropicClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
    }

    public async Task<JsonObject> CreateMessageAsync(
        JsonObject body, string apiKey, TimeSpan timeout, CancellationToken ct = default)
    {
        // One token carries both the caller's cancellation and the timeout. It is passed to the
        // send and to the body read, so the timeout covers the headers and the body together.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", Version);
        request.Content = new StringContent(
            body.ToJsonString(),
            Encoding.UTF8,
            new MediaTypeHeaderValue("application/json"));

        using HttpResponseMessage response =
            await _http.SendAsync(request, cts.Token).ConfigureAwait(false);

        string responseBody =
            await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            string detail;
            try
            {
                // If the body lacks error.message, the detail is the first 200 characters of the
                // body. An empty body makes Parse throw, which leaves the detail empty.
                detail = JsonNode.Parse(responseBody)?["error"]?["message"]?.GetValue<string>()
                         ?? responseBody[..Math.Min(200, responseBody.Length)];
            }
            catch (JsonException)
            {
                detail = responseBody[..Math.Min(200, responseBody.Length)];
            }
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} — {detail}");
        }

        // A success body that parses to an array or a literal instead of an object is rejected
        // too.
        return JsonNode.Parse(responseBody) as JsonObject
               ?? throw new JsonException("Malformed JSON");
    }
}
