/*
 * Sends one HTTP request to a streaming platform, with an optional Bearer token and extra headers,
 * and turns the reply into a parsed JsonNode or a StreamingApiException. A 401 reply gets a
 * reconnect message chosen by the authorized flag. Any other failing status reports its code and
 * the start of the body. An empty reply gives null. Json and Form build the content that callers
 * pass in as form.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Streaming;

/// <summary>Thrown for streaming-platform API failures; messages are user-safe.</summary>
public sealed class StreamingApiException : Exception
{
    /// <summary>
    /// Status stays 0 when no HTTP status applies, as when a successful body cannot be parsed.
    /// </summary>
    public StreamingApiException(string message, int status = 0) : base(message) => Status = status;
    public int Status { get; }
}

/// <summary>
/// Thin hand-written HTTP layer over the streaming-platform APIs (no codegen):
/// Bearer auth, JSON or form bodies, uniform error handling with user-safe messages.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;
    public ApiClient(HttpClient http) => _http = http;

    public async Task<JsonNode?> SendAsync(HttpMethod method, string url, string? bearer, string platform, bool authorized = false,
        HttpContent? form = null, CancellationToken ct = default, Dictionary<string,string>? headers = null)
    {
        using var req = new HttpRequestMessage(method, url) { Content = form };
        if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // TryAddWithoutValidation skips header format checks, and a pair it cannot add is silently
        // left out.
        if (headers != null) foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        // This is checked before the general failure branch so that a 401 shows reconnect advice
        // rather than the raw body.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            throw new StreamingApiException(authorized
                ? $"{platform} rejected the saved authorization. Select Switch Google Account to reconnect."
                : $"{platform} rejected the saved authorization. Reconnect the account and try again.",
                (int)resp.StatusCode);

        // Only the first 300 characters of the body are kept; a 1000-character error page shows
        // 300.
        if (!resp.IsSuccessStatusCode)
            throw new StreamingApiException($"{platform} API call failed ({(int)resp.StatusCode}): {body[..Math.Min(300, body.Length)]}",
                (int)resp.StatusCode);

        // A successful reply with an empty or whitespace body, such as a 204, returns null instead
        // of failing to parse.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try { return JsonNode.Parse(body); }
        catch (JsonException e) { throw new StreamingApiException($"Could not parse the {platform} response: {e.Message}"); }
    }

    public static StringContent Json(object body) =>
        new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    public static FormUrlEncodedContent Form(IEnumerable<KeyValuePair<string, string?>> fields) => new(fields!);
}
