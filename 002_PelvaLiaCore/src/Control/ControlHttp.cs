namespace PelvaLia.Core.Control;

using System.Linq;
using System.Text;

/// <summary>HTTP/1.1 framing for PelvaLia's control API: read one request off a socket, write
/// one response, end the connection. One request per connection, so there's no keep-alive or
/// pipelining to get wrong. No HTTP server framework runs on the data path.</summary>
public static class ControlHttp
{

    public const string BadRequestBody = "{\"ok\":false,\"error\":{\"code\":\"bad_request\",\"message\":\"Invalid Content-Length.\"}}";
    public const string ForbiddenBody = "{\"ok\":false,\"error\":{\"code\":\"forbidden\",\"message\":\"The control API only answers local clients.\"}}";

    /// <summary>Yields each usable header line as (name, value), starting after the request line
    /// when asked, skipping lines with no colon or an empty value.</summary>
    private static IEnumerable<(string name, string value)> HeaderLines(string header, bool skipRequestLine)
    {
        // The header text stops before the blank line, so splitting on CRLF yields the request
        // line followed by one header per entry.
        var lines = header.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<string> rest = skipRequestLine ? lines.Skip(1) : lines;
        foreach (var line in rest)
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            var value = line[(colon + 1)..];
            // A bare "Name:" is dropped here. A value of only spaces passes this check and trims
            // to empty, which ContentLength rejects on its own.
            if (value.Length == 0) continue;
            yield return (line[..colon].Trim(), value.Trim());
        }
    }

    /// <summary>The declared body length, 0 when none is declared, or null for a garbled or
    /// too-large one or a repeated header (which must not be guessed between).</summary>
    public static int? ContentLength(string header, int maximum)
    {
        int? found = null;
        foreach (var (name, value) in HeaderLines(header, false))
        {
            if (!name.Equals("content-length", StringComparison.OrdinalIgnoreCase)) continue;
            // Any second Content-Length header makes the request unusable, even when both values
            // match.
            if (found != null) return null;
            // Only ASCII digits are allowed, because int.TryParse would also take a sign or
            // padding, such as "+5" or " 5".
            if (value.Length == 0 || !value.All(c => c >= '0' && !(c > '9'))) return null;
            // A value too big for an int fails TryParse, so "99999999999" comes back null rather
            // than wrapping.
            if (!int.TryParse(value, out int n) || n < 0 || n > maximum) return null;
            found = n;
        }
        // A request with no Content-Length has an empty body.
        return found ?? 0;
    }

    /// <summary>Only requests that could ONLY have come from a local page pass, so a hostile page
    /// can't drive the app. The criteria, each its own line below:</summary>
    public static bool IsLocallyOriginated(string header, int boundPort, bool allowsLan)
    {
        string? host = null, contentType = null;
        bool sawOrigin = false;
        foreach (var (name, value) in HeaderLines(header, true))
            switch (name.ToLowerInvariant())
            {
                case "host": host = value.ToLowerInvariant(); break;
                case "origin": sawOrigin = true; break;
                case "content-type": contentType = value.ToLowerInvariant(); break;
            }

        // First: if a page got this far, its browser volunteered Origin, and no other client does.
        if (sawOrigin) return false;
        // Second: only over application/json, the one content type an HTML form can't produce.
        if (contentType == null || !contentType.StartsWith("application/json", StringComparison.Ordinal)) return false;
        // Third: there must be a Host header at all (HTTP/1.1 makes it mandatory). An unbracketed
        // host with a port must carry the port this listener is serving on, so a rebinder who
        // repoints a hostile hostname at 127.0.0.1 still can't satisfy it: the port is the DIAL
        // target, which the rebind can't change. An unbracketed multi-colon value
        // ("a:27183:27183") is never a port shape and falls through.
        if (host == null) return false;
        // A bracketed IPv6 host such as "[::1]:27183" becomes "::1". Anything after the bracket is
        // not read.
        if (host.StartsWith('['))
        {
            int close = host.IndexOf(']');
            if (close < 0) return false;
            host = host[1..close];
        }
        else if (host.Count(c => c == ':') == 1)
        {
            // For "localhost:27183", the port after the single colon must equal boundPort, so
            // "localhost:80" fails. A host with no colon is compared as it stands.
            int colonAt = host.LastIndexOf(':');
            if (!ushort.TryParse(host[(colonAt + 1)..], out ushort hostPort) || hostPort != boundPort) return false;
            host = host[..colonAt];
        }
        // An unbracketed "::1" reaches this line through the multi-colon fall-through.
        return host is "localhost" or "127.0.0.1" or "::1"
            || (allowsLan && IsIpLiteral(host));
    }

    /// <summary>IPv4 dotted-quad or an IPv6 literal, for the LAN opt-in above. A hostname is
    /// deliberately not one of them: a hostname can resolve anywhere.</summary>
    public static bool IsIpLiteral(string text)
    {
        // A value with a colon counts only if IPAddress parses it as IPv6. An IPv4 form written
        // with colons does not count.
        if (text.Contains(':'))
            return System.Net.IPAddress.TryParse(text, out var ip)
                && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        // IPv4 is checked by hand and needs exactly four parts of 1–3 digits, each at most 255.
        // Shortened forms such as "127.1" fail.
        var octets = text.Split('.');
        return octets.Length == 4 && octets.All(part =>
            part.Length is > 0 and <= 3 && part.All(char.IsAsciiDigit) && int.Parse(part) <= 255);
    }

    public static byte[] Response(int status, string reason, string body)
    {
        // Content-Length counts UTF-8 bytes, not characters, so a body containing "é" is one byte
        // longer than its string length.
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: application/json\r\n" +
                   $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        var all = new byte[Encoding.ASCII.GetByteCount(head) + bytes.Length];
        int written = Encoding.ASCII.GetBytes(head, 0, head.Length, all, 0);
        Buffer.BlockCopy(bytes, 0, all, written, bytes.Length);
        return all;
    }

    /// <summary>
    /// Returns the offset of the first CR of the terminator, so the body starts 4 bytes later.
    /// </summary>
    public static int IndexOfHeaderEnd(ReadOnlySpan<byte> data) => data.IndexOf("\r\n\r\n"u8);
}
