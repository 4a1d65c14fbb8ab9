using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// One WWW-Authenticate challenge. A record, so a camera that repeats the same challenge after a
/// refused answer compares equal to the one already tried.
/// </summary>
public sealed record RtspChallenge(
    RtspAuthScheme Scheme,
    string Realm,
    string Nonce = "",
    string? Opaque = null,
    string? Algorithm = null,
    string? Qop = null);

/// <summary>RTSP Basic and Digest authentication (RFC 2617, as RFC 2326 uses it).</summary>
public static class RtspAuth
{
    /// <summary>
    /// The challenge to answer from the WWW-Authenticate headers of a 401, Digest preferred over
    /// Basic; null when none of them is usable.
    /// </summary>
    public static RtspChallenge? ParseChallenge(IReadOnlyList<string> headers)
    {
        RtspChallenge? basic = null;
        foreach (var header in headers)
        {
            var value = header.Trim();
            var space = value.IndexOf(' ');
            var scheme = space < 0 ? value : value[..space];
            var fields = Fields(space < 0 ? "" : value[(space + 1)..]);
            if (scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))
            {
                if (!fields.TryGetValue("nonce", out var nonce)) continue;
                // Only MD5 is answered; a camera that asks for anything else is skipped.
                var algorithm = fields.GetValueOrDefault("algorithm");
                if (algorithm is not null && !algorithm.Equals("MD5", StringComparison.OrdinalIgnoreCase)) continue;
                var qop = fields.GetValueOrDefault("qop");
                // A list of qop options answers with "auth" when it is offered.
                if (qop is not null)
                    qop = qop.Split(',').Select(q => q.Trim()).Contains("auth") ? "auth" : null;
                return new RtspChallenge(RtspAuthScheme.Digest, fields.GetValueOrDefault("realm") ?? "", nonce,
                    fields.GetValueOrDefault("opaque"), algorithm, qop);
            }
            if (scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
                basic ??= new RtspChallenge(RtspAuthScheme.Basic, fields.GetValueOrDefault("realm") ?? "");
        }
        return basic;
    }

    /// <summary>
    /// The Authorization header value answering <paramref name="challenge"/> for one request.
    /// <paramref name="nonceCount"/> counts the requests made with this nonce, starting at 1.
    /// </summary>
    public static string Authorization(RtspChallenge challenge, string user, string password,
        string method, string uri, int nonceCount, string cnonce)
    {
        if (challenge.Scheme == RtspAuthScheme.Basic)
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));

        var ha1 = Md5($"{user}:{challenge.Realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        var nc = nonceCount.ToString("x8");
        var response = challenge.Qop is { } qop
            ? Md5($"{ha1}:{challenge.Nonce}:{nc}:{cnonce}:{qop}:{ha2}")
            : Md5($"{ha1}:{challenge.Nonce}:{ha2}");
        var sb = new StringBuilder();
        sb.Append($"Digest username=\"{user}\", realm=\"{challenge.Realm}\", nonce=\"{challenge.Nonce}\", uri=\"{uri}\", response=\"{response}\"");
        if (challenge.Algorithm is { } algorithm) sb.Append($", algorithm={algorithm}");
        if (challenge.Opaque is { } opaque) sb.Append($", opaque=\"{opaque}\"");
        if (challenge.Qop is { } q) sb.Append($", qop={q}, nc={nc}, cnonce=\"{cnonce}\"");
        return sb.ToString();
    }

    private static string Md5(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>The comma-separated <c>key=value</c> or <c>key="value"</c> pairs of a challenge.</summary>
    private static Dictionary<string, string> Fields(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && (text[i] == ',' || char.IsWhiteSpace(text[i]))) i++;
            var eq = text.IndexOf('=', i);
            if (eq < 0) break;
            var key = text[i..eq].Trim();
            i = eq + 1;
            string value;
            if (i < text.Length && text[i] == '"')
            {
                var end = text.IndexOf('"', i + 1);
                if (end < 0) end = text.Length;
                value = text[(i + 1)..end];
                i = end + 1;
            }
            else
            {
                var end = text.IndexOf(',', i);
                if (end < 0) end = text.Length;
                value = text[i..end].Trim();
                i = end;
            }
            if (key.Length > 0) result[key] = value;
        }
        return result;
    }
}
