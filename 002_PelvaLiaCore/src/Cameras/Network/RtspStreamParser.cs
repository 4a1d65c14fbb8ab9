/*
 * Splits the raw TCP byte stream into RTSP responses and interleaved binary frames, and builds and
 * parses RTSP message text. Bytes accumulate in a buffer across Feed calls; each call extracts
 * every complete item from the front and keeps any partial tail for the next call. A '$' byte
 * starts an interleaved frame, a letter starts a text message, and any other byte is skipped one
 * at a time.
 */
namespace PelvaLia.Core.Cameras.Network;
using System.Text;

public sealed class RtspResponse
{
    public int StatusCode{get;init;}
    public string Reason{get;init;}="";
    public IReadOnlyList<(string,string)> Headers{get;init;}=Array.Empty<(string,string)>();
    public byte[] Body{get;init;}=Array.Empty<byte>();
    public string BodyText=>Encoding.UTF8.GetString(Body);
    /// <summary>
    /// The parser stores header names lowercased, so the lookup lowercases the name and returns the
    /// first match or null.
    /// </summary>
    public string? Header(string name){var key=name.ToLowerInvariant();foreach(var h in Headers)if(h.Item1==key)return h.Item2;return null;}
    /// <summary>
    /// Returns every value of a repeated header, such as several WWW-Authenticate challenges.
    /// </summary>
    public IReadOnlyList<string> HeadersNamed(string name){var key=name.ToLowerInvariant();return Headers.Where(h=>h.Item1==key).Select(h=>h.Item2).ToList();}
}

public abstract record RtspStreamItem
{
    public sealed record Response(RtspResponse Value):RtspStreamItem;
    public sealed record Interleaved(byte Channel,byte[] Payload):RtspStreamItem;
}

public sealed class RtspStreamParser
{
    private readonly List<byte>_buffer=new();
    /// <summary>
    /// An interleaved frame is '$', a channel byte and a 16-bit big-endian length: 24 00 05 DC
    /// gives channel 0 and a 1500-byte payload, consuming 1504 bytes; a short frame breaks out and
    /// waits for more data.
    /// </summary>
    public List<RtspStreamItem>Feed(ReadOnlySpan<byte>bytes){foreach(var b in bytes)_buffer.Add(b);var items=new List<RtspStreamItem>();int i=0;var data=_buffer;
        // A text message ends at CRLFCRLF, and a missing, invalid or negative Content-Length means
        // no body. Only lines starting "RTSP/" become responses, so "RTSP/1.0 200 OK" gives 200
        // and "OK"; other messages, and status lines whose code does not parse, are consumed
        // without an item.
        while(i<data.Count){var b=data[i];if(b==0x24){if(data.Count-i<4)break;int length=(data[i+2]<<8)|data[i+3];if(data.Count-i<4+length)break;items.Add(new RtspStreamItem.Interleaved(data[i+1],data.GetRange(i+4,length).ToArray()));i+=4+length;continue;}if(b is>=(byte)'A' and<=(byte)'Z' or>=(byte)'a' and<=(byte)'z'){int sep=Find(data,i);if(sep<0)break;var header=Encoding.UTF8.GetString(data.GetRange(i,sep-i).ToArray());var lines=header.Split("\r\n");var headers=new List<(string,string)>();for(int k=1;k<lines.Length;k++){int colon=lines[k].IndexOf(':');if(colon>=0)headers.Add((lines[k][..colon].Trim().ToLowerInvariant(),lines[k][(colon+1)..].Trim()));}int contentLength=headers.FirstOrDefault(h=>h.Item1=="content-length").Item2 is{}cl&&int.TryParse(cl,out var v)&&v>=0?v:0;int bodyStart=sep+4;if(data.Count-bodyStart<contentLength)break;if(lines[0].StartsWith("RTSP/",StringComparison.Ordinal)){var status=lines[0].Split(' ',3,StringSplitOptions.RemoveEmptyEntries);if(status.Length>=2&&int.TryParse(status[1],out var code))items.Add(new RtspStreamItem.Response(new RtspResponse{StatusCode=code,Reason=status.Length>2?status[2]:"",Headers=headers,Body=data.GetRange(bodyStart,contentLength).ToArray()}));}i=bodyStart+contentLength;continue;}i++;}
        // Only the consumed prefix is removed, so incomplete data stays at the front.
        if(i>0)_buffer.RemoveRange(0,i);return items;}
    /// <summary>
    /// Returns the index of the first CRLFCRLF at or after from, or -1 if none is buffered yet.
    /// </summary>
    private static int Find(List<byte>data,int from){for(int i=from;i+3<data.Count;i++)if(data[i]==13&&data[i+1]==10&&data[i+2]==13&&data[i+3]==10)return i;return-1;}
}

/// <summary>RTSP request building and header value parsing (RFC 2326).</summary>
public static class RtspMessage
{
    /// <summary>
    /// The request is a start line, CSeq, the given headers and a blank line, with no body.
    /// </summary>
    public static byte[] Request(string method,string url,int cseq,IEnumerable<(string,string)>headers){var sb=new StringBuilder($"{method} {url} RTSP/1.0\r\nCSeq: {cseq}\r\n");foreach(var(n,v)in headers)sb.Append(n).Append(": ").Append(v).Append("\r\n");sb.Append("\r\n");return Encoding.UTF8.GetBytes(sb.ToString());}

    public static (string Id, double? Timeout) ParseSession(string value)
    {
        // The id is the text before the first ';', and a later "timeout=" value is read with the
        // invariant culture.
        var parts=value.Split(';').Select(p=>p.Trim()).ToArray();var id=parts.Length>0?parts[0]:value;
        double?to=null;foreach(var p in parts.Skip(1)){if(p.StartsWith("timeout=",StringComparison.OrdinalIgnoreCase)&&double.TryParse(p["timeout=".Length..],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var d))to=d;}
        return(id,to);
    }

    /// <summary>
    /// "RTP/AVP/TCP;unicast;interleaved=2-3" gives 2; a value that does not fit a byte gives null.
    /// </summary>
    public static byte? ParseInterleavedChannel(string transport)
    {foreach(var part in transport.Split(';')){var t=part.Trim();if(t.StartsWith("interleaved=",StringComparison.OrdinalIgnoreCase))return byte.TryParse(t["interleaved=".Length..].Split('-')[0],out var b)?b:null;}return null;}

    /// <summary>
    /// A Public header such as "OPTIONS, get_parameter" becomes an upper-cased set; null gives an
    /// empty set.
    /// </summary>
    public static HashSet<string>ParsePublic(string? value)=>(value??"").Split(',',StringSplitOptions.RemoveEmptyEntries).Select(s=>s.Trim().ToUpperInvariant()).ToHashSet();
}
