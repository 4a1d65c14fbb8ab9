/*
 * Sends a licence key to the refresh endpoint as a JSON POST and turns the HTTP status code,
 * together with the reply's `status`, `key` and `exp` fields, into a LicenseRefreshResult.
 * RefreshAsync first refuses an endpoint that is not https. It then sends the request and reads
 * the body, returning Failed on transport errors. Only after that does it parse the body, so every
 * answered request, even one with an unreadable body, reaches the status switch. A key in the
 * reply is accepted only once the caller's LicenseVerifier verifies it as a plan key.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaLia.Core.Licensing;

/// <summary>Asks the license store for a subscription's current state and reports what the store said;
/// it stores nothing itself.</summary>
public sealed class LicenseRefreshClient
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    public LicenseRefreshClient(HttpMessageHandler? handler = null, Uri? endpoint = null)
    {
        // A supplied handler is not disposed together with this client, so the caller keeps
        // ownership of it and may share it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _endpoint = endpoint ?? LicenseConstants.RefreshEndpoint;
    }

    /// <summary>Asks the store whether <paramref name="key"/> still runs. A failure to get an answer or a
    /// reply that is not recognised comes back as <see cref="LicenseRefreshStatus.Failed"/>.</summary>
    public async Task<LicenseRefreshResult> RefreshAsync(
        string key,
        LicenseVerifier verifier,
        DateTimeOffset? now = null,
        CancellationToken ct = default)
    {
        // Checked before anything is sent, so a plain-http endpoint never receives the key.
        if (_endpoint.Scheme != Uri.UriSchemeHttps)
            return new LicenseRefreshResult(LicenseRefreshStatus.Failed, null, null, null, "The refresh address must be an https:// link.");

        HttpResponseMessage response;
        string body;
        try
        {
            // The anonymous object serialises as {"key":"..."}, taking its property name from the
            // local variable.
            var json = JsonSerializer.Serialize(new { key });
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.ParseAdd("application/json");
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read whatever the status code, because error replies also carry the
            // `status` field that the switch below tests.
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            return new LicenseRefreshResult(LicenseRefreshStatus.Failed, null, null, null, ex.Message);
        }

        // Only `status`, `key` and `exp` are read; unknown fields are ignored and an unreadable body
        // falls through to the status handling below.
        string? replyStatus = null, replyKey = null;
        long? replyExp = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String)
                    replyStatus = s.GetString();
                if (root.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String)
                    replyKey = k.GetString();
                if (root.TryGetProperty("exp", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var exp))
                    replyExp = exp;
            }
        }
        catch (JsonException) { /* fall through — an unreadable body is handled below */ }

        // Each `when` guard covers both codes in its pattern. For example, a 405 with status
        // "invalid" becomes Invalid, while a 400 with any other status falls through to the
        // fallback.
        switch ((int)response.StatusCode)
        {
            case 200 when replyStatus == "active":
                if (replyKey is null)
                    return new LicenseRefreshResult(LicenseRefreshStatus.Failed, null, null, null, "The store sent no key.");
                // The reply key is verified again at the caller's time. A key that verifies but is
                // a lifetime key rather than a plan key is still reported as Failed.
                var license = verifier.Verify(replyKey, now).License;
                return license is not null && license.IsPlan
                    ? new LicenseRefreshResult(LicenseRefreshStatus.Active, replyKey, license, null, null)
                    : new LicenseRefreshResult(LicenseRefreshStatus.Failed, null, null, null, "The store sent a key that did not verify.");
            case 200 when replyStatus == "ended":
                return new LicenseRefreshResult(LicenseRefreshStatus.Ended, null, null,
                    replyExp is { } x ? DateTimeOffset.FromUnixTimeSeconds(x) : null, null);
            case 400 or 405 when replyStatus == "invalid":
                return new LicenseRefreshResult(LicenseRefreshStatus.Invalid, null, null, null, null);
            case 429 or 503 when replyStatus == "busy":
                return new LicenseRefreshResult(LicenseRefreshStatus.Busy, null, null, null, null);
        }

        // Fallback for replies that no guarded case matched. A 405 or 503 is mapped by its code
        // alone. Anything else, such as a 200 with an unknown status or a 400 or 429 without the
        // expected status, is Failed with the code in the message.
        return (int)response.StatusCode == 405
            ? new LicenseRefreshResult(LicenseRefreshStatus.Invalid, null, null, null, null)
            : (int)response.StatusCode == 503
                ? new LicenseRefreshResult(LicenseRefreshStatus.Busy, null, null, null, null)
                : new LicenseRefreshResult(LicenseRefreshStatus.Failed, null, null, null, $"Unexpected response ({(int)response.StatusCode}).");
    }
}
