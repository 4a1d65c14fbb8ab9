using System.Net.Http;
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Streaming;

/// <summary>
/// Code->token and YouTube refresh exchanges through the central endpoint
/// (<see cref="ApiClient.SendAsync"/>).
/// </summary>
public sealed class OAuthTokenClient
{
    private readonly ApiClient _api;
    public OAuthTokenClient(ApiClient api) => _api = api;

    /// <summary>Exchange an authorization code for tokens (handoff, or PKCE).</summary>
    public async Task<Token> ExchangeAsync(StreamingPlatform platform, OAuthConfig cfg, string code,
        string redirectUri, string? codeVerifier, CancellationToken ct = default)
    {
        var fields = new List<KeyValuePair<string, string>>();
        // Facebook sends only the handoff value; redirectUri, codeVerifier and the client fields
        // are ignored on this path.
        if (platform == StreamingPlatform.Facebook)
            fields.Add(new("handoff", code)); // Facebook uses the OAuth Callback Manager handoff
        else
        {
            fields.Add(new("grant_type", "authorization_code"));
            fields.Add(new("code", code));
            fields.Add(new("redirect_uri", redirectUri));
            fields.Add(new("client_id", cfg.ClientId));
            // code_verifier is sent only for PKCE, and client_secret only when one is configured.
            if (codeVerifier != null) fields.Add(new("code_verifier", codeVerifier));
            if (!string.IsNullOrEmpty(cfg.ClientSecret))
                fields.Add(new("client_secret", cfg.ClientSecret));
        }
        return await PostAsync(StreamingPlatforms.Raw(platform), cfg.TokenUrl, fields,
            StreamingPlatforms.Raw(platform) + " token exchange failed", ct);
    }

    /// <summary>True when the current access token is missing or inside the refresh margin.</summary>
    public static bool ShouldRefresh(DateTime? expiryUtc, DateTime nowUtc, TimeSpan margin, bool force)
        => force || expiryUtc == null || (expiryUtc.Value - nowUtc) <= margin;

    /// <summary>YouTube: refresh the access token; revoked/expired becomes the reconnect hint.</summary>
    public async Task<Token> RefreshYouTubeAsync(StreamingDestination d, OAuthConfig cfg,
        DateTime nowUtc, CancellationToken ct = default)
    {
        // With no refresh token, no request is made and the stored credentials are left as they
        // are.
        if (string.IsNullOrEmpty(d.RefreshToken))
            throw new StreamingApiException("Google authorization has expired. Select Switch Google Account to reconnect.");
        var fields = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "refresh_token"),
            new("refresh_token", d.RefreshToken),
            new("client_id", cfg.ClientId),
        };
        if (!string.IsNullOrEmpty(cfg.ClientSecret)) fields.Add(new("client_secret", cfg.ClientSecret));
        try
        {
            var tok = await PostAsync("Google", cfg.TokenUrl, fields, "Google token refresh failed", ct);
            d.AccessToken = tok.AccessToken;
            // A rotation that omits the refresh token keeps the existing live one
            d.RefreshToken = StreamingDestination.RetainedRefreshToken(tok.RefreshToken, d.RefreshToken);
            // Expiry moves only when expires_in is returned; for example, 3600 gives nowUtc plus
            // one hour. Otherwise the previous TokenExpiry stays.
            if (tok.ExpiresIn is { } e) d.TokenExpiry = nowUtc.AddSeconds(e);
            return tok;
        }
        catch (StreamingApiException ex) when (ex.Status != 429 && ex.Status < 500)
        {
            // Revoked/expired: clear the dead credentials and surface a clean
            // reconnect hint instead of a generic exchange failure.
            d.ClearCredentials(CredentialScope.All);
            throw new StreamingApiException(
                "Google authorization expired or was revoked. Select Switch Google Account to reconnect.");
        }
    }

    private async Task<Token> PostAsync(string name, string url,
        List<KeyValuePair<string, string>> fields, string failure, CancellationToken ct)
    {
        try
        {
            // authorized is true only for the exact name "Google", which the refresh path passes.
            var body = await _api.SendAsync(HttpMethod.Post, url, null, name,
                authorized: name == "Google", ApiClient.Form(fields), ct);
            var access = body?["access_token"]?.GetValue<string>();
            // Thrown with Status 0, so the filter below lets it through unwrapped.
            if (string.IsNullOrEmpty(access))
                throw new StreamingApiException($"Could not parse the {name} response: no access_token.");
            return new Token(access, body?["refresh_token"]?.GetValue<string>(),
                body?["expires_in"]?.GetValue<int>());
        }
        catch (StreamingApiException ex) when (ex.Status != 0)
        {
            // Only errors that carry an HTTP status get the failure prefix and status added.
            throw new StreamingApiException($"{failure} ({ex.Status}): {ex.Message}", ex.Status);
        }
    }

    /// <summary>Tokens returned by a code exchange or refresh.</summary>
    public sealed record Token(string AccessToken, string? RefreshToken, int? ExpiresIn);
}
