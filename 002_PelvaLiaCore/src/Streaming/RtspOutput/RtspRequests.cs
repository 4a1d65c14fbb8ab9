/*
 * Handles the text side of an RTSP server. RtspRequestParser turns raw client bytes into
 * RtspRequest records, RtspServerResponse formats replies, RtspTransportRequest reads a SETUP's
 * Transport header, and RtspServerAuth builds login challenges and checks Basic or Digest logins.
 * The parser keeps unconsumed bytes between calls, so one parser must stay with one client
 * connection and receive that client's bytes in order.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelvaLia.Core.Streaming.RtspOutput;

/// <summary>
/// One request a client sent: method, the URL as written, its path without the leading '/'
/// (so "rtsp://host/program/track1" gives "program/track1"), CSeq, and the headers keyed by
/// lower-case name.
/// </summary>
public sealed record RtspRequest(string Method, string Url, string Path, int CSeq,
    IReadOnlyDictionary<string, string> Headers, byte[] Body);

/// <summary>
/// Cuts a client's byte stream into requests. Bytes may arrive in any split; partial data is
/// kept for the next call. Interleaved '$' frames (the client's RTCP reports) are skipped.
/// </summary>
public sealed class RtspRequestParser
{
    /// <summary>
    /// Bytes received but not yet consumed. Everything before the last complete request or skipped
    /// frame is removed at the end of each Append.
    /// </summary>
    private readonly List<byte> _buffer = new();

    /// <summary>The maximum header block kept while waiting for its end; anything longer is dropped.</summary>
    private const int MaxHeaderBytes = 64 * 1024;

    public List<RtspRequest> Append(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) _buffer.Add(b);
        var requests = new List<RtspRequest>();
        int i = 0;
        while (i < _buffer.Count)
        {
            // An interleaved frame is '$', a channel byte and a two-byte big-endian length. For
            // example, length bytes 0x01 0x2C give 300, so 304 bytes are skipped once all of them
            // have arrived.
            if (_buffer[i] == (byte)'$')
            {
                if (_buffer.Count - i < 4) break;
                int length = (_buffer[i + 2] << 8) | _buffer[i + 3];
                if (_buffer.Count - i < 4 + length) break;
                i += 4 + length;
                continue;
            }
            // Stray CR or LF bytes between requests are skipped one at a time.
            if (_buffer[i] is (byte)'\r' or (byte)'\n') { i++; continue; }

            int end = HeaderEnd(i);
            if (end < 0)
            {
                // If there is still no header end after more than 64 KiB, setting i to Count
                // discards the whole buffer.
                if (_buffer.Count - i > MaxHeaderBytes) i = _buffer.Count;
                break;
            }
            var lines = Encoding.UTF8.GetString(_buffer.GetRange(i, end - i).ToArray()).Split("\r\n");
            var headers = new Dictionary<string, string>();
            for (int k = 1; k < lines.Length; k++)
            {
                int colon = lines[k].IndexOf(':');
                // Header names are trimmed and lower-cased, and a repeated name keeps its last
                // value. Lines with no colon, or starting with one, are ignored.
                if (colon > 0) headers[lines[k][..colon].Trim().ToLowerInvariant()] = lines[k][(colon + 1)..].Trim();
            }
            // A missing, unparsable or negative Content-Length means no body.
            int contentLength = headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var n) && n >= 0 ? n : 0;
            int bodyStart = end + 4;
            // If the body is incomplete, i still points at this request, so the request is parsed
            // again once more bytes arrive.
            if (_buffer.Count - bodyStart < contentLength) break;
            var body = _buffer.GetRange(bodyStart, contentLength).ToArray();
            i = bodyStart + contentLength;

            var first = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // A request line with fewer than two words is dropped, but its bytes are already
            // consumed because i has moved past the body.
            if (first.Length < 2) continue;
            int cseq = headers.TryGetValue("cseq", out var c) && int.TryParse(c, out var cs) ? cs : 0;
            requests.Add(new RtspRequest(first[0].ToUpperInvariant(), first[1], PathOf(first[1]), cseq, headers, body));
        }
        if (i > 0) _buffer.RemoveRange(0, Math.Min(i, _buffer.Count));
        return requests;
    }

    /// <summary>
    /// Returns the index of the first CR LF CR LF at or after from, or -1 if there is none. It
    /// rescans from that position on every call.
    /// </summary>
    private int HeaderEnd(int from)
    {
        for (int i = from; i + 3 < _buffer.Count; i++)
            if (_buffer[i] == 13 && _buffer[i + 1] == 10 && _buffer[i + 2] == 13 && _buffer[i + 3] == 10) return i;
        return -1;
    }

    /// <summary>"rtsp://host:8554/program/track1?x" gives "program/track1"; "*" gives "".</summary>
    public static string PathOf(string url)
    {
        var rest = url;
        int scheme = rest.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            rest = rest[(scheme + 3)..];
            int slash = rest.IndexOf('/');
            rest = slash < 0 ? "" : rest[slash..];
        }
        int q = rest.IndexOf('?');
        if (q >= 0) rest = rest[..q];
        return rest == "*" ? "" : rest.Trim('/');
    }
}

/// <summary>Builds a server response with CSeq, the given headers and an optional body.</summary>
public static class RtspServerResponse
{
    public static byte[] Build(int status, string reason, int cseq, IEnumerable<(string Name, string Value)> headers, string? body = null)
    {
        // CSeq and Server come first, then the caller's headers in the order given.
        var sb = new StringBuilder($"RTSP/1.0 {status} {reason}\r\nCSeq: {cseq}\r\nServer: PelvaLia\r\n");
        foreach (var (name, value) in headers) sb.Append(name).Append(": ").Append(value).Append("\r\n");
        var bytes = body is null ? null : Encoding.UTF8.GetBytes(body);
        // Content-Length counts UTF-8 bytes, so "é" counts as 2.
        if (bytes is not null) sb.Append("Content-Length: ").Append(bytes.Length).Append("\r\n");
        sb.Append("\r\n");
        var head = Encoding.UTF8.GetBytes(sb.ToString());
        return bytes is null ? head : [.. head, .. bytes];
    }
}

/// <summary>What a SETUP's Transport header asks for: TCP or not, and the interleaved channel pair if given.</summary>
public sealed record RtspTransportRequest(bool IsTcp, (byte, byte)? Interleaved)
{
    /// <summary>Reads the first transport spec the client offers; null when it is empty.</summary>
    public static RtspTransportRequest? Parse(string value)
    {
        // Only the first comma-separated spec is read. "RTP/AVP/TCP;unicast;interleaved=0-1" gives
        // TCP with channels (0, 1), and "interleaved=4" alone gives (4, 5).
        var spec = value.Split(',')[0].Trim();
        if (spec.Length == 0) return null;
        var parts = spec.Split(';').Select(p => p.Trim()).ToArray();
        bool tcp = parts[0].EndsWith("/TCP", StringComparison.OrdinalIgnoreCase)
            || parts.Any(p => p.StartsWith("interleaved=", StringComparison.OrdinalIgnoreCase));
        (byte, byte)? pair = null;
        if (parts.FirstOrDefault(p => p.StartsWith("interleaved=", StringComparison.OrdinalIgnoreCase)) is { } il)
        {
            var nums = il["interleaved=".Length..].Split('-');
            if (byte.TryParse(nums[0], out var a))
                pair = (a, nums.Length > 1 && byte.TryParse(nums[1], out var b) ? b : (byte)(a + 1));
        }
        return new RtspTransportRequest(tcp, pair);
    }
}

/// <summary>RTSP login: Digest (RFC 2617, MD5) against the nonces this client was issued, or Basic.</summary>
public static class RtspServerAuth
{
    /// <summary>The WWW-Authenticate values a 401 carries: Digest first, then Basic.</summary>
    public static IEnumerable<string> Challenges(string realm, string nonce)
    {
        yield return $"Digest realm=\"{realm}\", nonce=\"{nonce}\", algorithm=MD5";
        yield return $"Basic realm=\"{realm}\"";
    }

    public static bool Verify(string? header, string method, string username, string password, string realm, ISet<string> nonces)
    {
        // Basic splits at the first colon, so a password may itself contain colons. Bad base64
        // returns false rather than throwing.
        if (string.IsNullOrWhiteSpace(header)) return false;
        header = header.Trim();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
                int colon = text.IndexOf(':');
                return colon >= 0 && Same(text[..colon], username) && Same(text[(colon + 1)..], password);
            }
            catch (FormatException) { return false; }
        }
        if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;

        var f = Fields(header[7..]);
        // Digest needs a nonce from the issued set, a matching username, and both uri and response
        // fields. A realm, if sent, must equal this one exactly.
        if (!f.TryGetValue("nonce", out var nonce) || !nonces.Contains(nonce)) return false;
        if (!f.TryGetValue("username", out var user) || !Same(user, username)) return false;
        if (!f.TryGetValue("uri", out var uri) || !f.TryGetValue("response", out var response)) return false;
        if (f.TryGetValue("realm", out var r) && r != realm) return false;

        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        // The qop form is used only when qop, nc and cnonce are all present; otherwise the older
        // form without them is used.
        var expected = f.TryGetValue("qop", out var qop) && f.TryGetValue("nc", out var nc) && f.TryGetValue("cnonce", out var cnonce)
            ? Md5($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}")
            : Md5($"{ha1}:{nonce}:{ha2}");
        // Md5 gives lower-case hex, so the client's response is lower-cased before the comparison.
        // For inputs of equal length, the comparison takes the same time whichever byte differs.
        return Same(expected, response.ToLowerInvariant());
    }

    private static Dictionary<string, string> Fields(string s)
    {
        // Keys match case-insensitively, and a repeated key keeps its last value. A quoted value
        // runs to the next quote with no escapes, or to the end if unclosed; an unquoted value
        // runs to the next comma.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        while (i < s.Length)
        {
            while (i < s.Length && (s[i] == ',' || char.IsWhiteSpace(s[i]))) i++;
            int eq = s.IndexOf('=', i);
            if (eq < 0) break;
            var key = s[i..eq].Trim();
            i = eq + 1;
            string value;
            if (i < s.Length && s[i] == '"')
            {
                int close = s.IndexOf('"', i + 1);
                if (close < 0) close = s.Length;
                value = s[(i + 1)..close];
                i = close + 1;
            }
            else
            {
                int comma = s.IndexOf(',', i);
                if (comma < 0) comma = s.Length;
                value = s[i..comma].Trim();
                i = comma;
            }
            d[key] = value;
        }
        return d;
    }

    private static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    private static bool Same(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
